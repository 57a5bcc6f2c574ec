using System;
using System.Linq;

namespace SmartEmgLib._SmEmg
{
    /// <summary>
    /// IIR principali:
    /// 1. Elliptico: è quello che ha la transizione più ripida, quello più selettivo. Tipicamente utilizzato per ridurre di molto il
    /// BW, infatti le principali applicazioni sono antialiasing(FIR) e filtri da canale(IIR)
    /// 2. Chebishev: ha parzialmente transizione ripida. Abbatte di meno le frequenze che quello elliptico, ma presenta dei lobi
    /// in banda passante
    /// 3. Butterworth:ha una transizione abbastanza ripida. Ha l’andamento più piatto in banda.
    /// De nition A “recursive system” is one in which the output signal from the system depends
    /// not only on the current input to the system, but also on previous inputs and the
    /// output produced by the system from previous inputs. (from wikipedia)
    /// https://docs.scipy.org/doc/scipy/reference/generated/scipy.signal.cheby1.html
    ///
    /// The first order IIR filter works as follos:
    ///
    /// The system presents a feedback from the output signal, usually filtered with a delay.
    /// Being y(n) the output at time instant n, we have:
    /// y(n)=a0·x(n)+b1y(n-1)
    /// for awhich b1=e^(-2πf)
    /// f=ft/fs
    /// ft cut off frequency
    /// fs sampling frequency
    /// a0=1−b1
    /// </summary>
    class IIRFilter
    {
        /// <summary>
        /// a0 and b1 add up to 1, so a constant input settles to that same value.
        /// </summary>
        public double a0 { get; private set; }
        public double b1 { get; private set; }
        /// <summary>
        /// The previous output starts at 0, so the first outputs ramp up from zero and do not start
        /// at the input level.
        /// </summary>
        public double y1 { get; private set; }

        private IIRFilter() { }

        //https://it.wikipedia.org/wiki/Filtro_a_risposta_impulsiva_infinita

        public static IIRFilter FirstOrder(double f_cutoff, double f_sampling)
        {
            IIRFilter filter = new IIRFilter();
            // Example: 50 Hz at 1000 Hz gives 0.05, which passes; over 0.5 is past Nyquist and
            // throws.
            if (f_cutoff / f_sampling> 0.5)
            {
                throw new ArgumentException("Frequenza di taglio superiore a Nyquist");
            }
            filter.SetCutOffFreq(f_cutoff, f_sampling);
            return filter;
        }

        public double GetValue(double sample)
        {
            // With a0 = 1 - b1 this is an exponential moving average; a larger b1 smooths more.
            double y = a0 * sample + b1 * y1;
            y1 = y;
            return y;
        }

        public void SetCutOffFreq(double f_cutoff, double f_sampling)
        {
            double f_c_norm = f_cutoff / f_sampling;
            if (f_c_norm > 0.5)
            {
                throw new ArgumentException("Frequenza di taglio superiore a Nyquist");
            }
            // Example: f_c_norm 0.05 gives b1 = e^(-0.314) = about 0.730 and a0 of about 0.270.
            var b1 = Math.Exp(-2 * Math.PI * f_c_norm);
            a0 = 1 - b1;
            // Changing the cutoff keeps y1, so the output carries on from its last value without a
            // jump.
            this.b1 = b1;
        }
    }
}
