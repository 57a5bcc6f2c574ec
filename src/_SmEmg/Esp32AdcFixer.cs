/*
 * Converts raw 12-bit ADC codes to millivolts in two steps: a per-gain linear correction to an
 * ideal code, then scaling by the reference voltage, the selected gain stage and the analog gain.
 * All state is static and filled once by the static constructor, so the lookups need no instance.
 */
using System;
using System.Collections.Generic;

namespace SmartEmgLib._SmEmg
{
    /// <summary>
    /// 
    /// https://www.espressif.com/sites/default/files/documentation/esp32_datasheet_en.pdf
    /// pag36
    /// Count VMeas ( mV) = CodeIdeal / 4095 * ( Vref/GainStage /ANALOG_GAIN) GainStage= {0-1}
    /// use the formula to get millivolts of each Adc Code
    /// example:  adc_n=1456 ==> mV =   1456/4095*(1100/0.5)/9= 185.13mV
    /// </summary>
    public class Esp32AdcFixer
    {
        /// <summary>
        /// Public and mutable: changing Vref or ANALOG_GAIN alters every later Get_mV result.
        /// </summary>
        public static float Vref = 1120f;
        public static int ADC_BIT_DEPTH = 12;
        public static double ADC_CODE_MAX = 0;
        public static double ANALOG_GAIN = 330;
        public static Dictionary<SmEmg.AmpGainE, double> Gain = new Dictionary<SmEmg.AmpGainE, double>();

        public static Dictionary<SmEmg.AmpGainE, ValueTuple<double, double>> CoeffIdealAdc = new Dictionary<SmEmg.AmpGainE, ValueTuple<double, double>>();

        static Esp32AdcFixer()
        {
            // 2^12 - 1 = 4095, the top code of a 12-bit converter; computed once from
            // ADC_BIT_DEPTH, so later changes to that field do not update it.
            ADC_CODE_MAX = Math.Pow(2, ADC_BIT_DEPTH) - 1;

            Gain.Add(SmEmg.AmpGainE.LowGain, 0.281838293);
            Gain.Add(SmEmg.AmpGainE.MedGain, 0.501187234);
            Gain.Add(SmEmg.AmpGainE.HighGain, 0.749894209);
            Gain.Add(SmEmg.AmpGainE.MaxGain, 1.00);

            CoeffIdealAdc.Add(SmEmg.AmpGainE.LowGain, new ValueTuple<double, double>(192.000, 0.8587619999999999));
            CoeffIdealAdc.Add(SmEmg.AmpGainE.MedGain, new ValueTuple<double, double>(155.000, 0.7979));
            CoeffIdealAdc.Add(SmEmg.AmpGainE.HighGain, new ValueTuple<double, double>(148.000, 0.8725));
            CoeffIdealAdc.Add(SmEmg.AmpGainE.MaxGain, new ValueTuple<double, double>(200.000, 0.8688));


        }

        /// <summary>
        /// Applies offset plus slope for the gain, e.g. MedGain with code 1000 gives 155 + 0.7979 ×
        /// 1000 = 952.9; a gain missing from the dictionary throws KeyNotFoundException.
        /// </summary>
        public static double GetIdealAdcCode(SmEmg.AmpGainE g, double adcCode)
        {
            ValueTuple<double, double> c = CoeffIdealAdc[g];
            return c.Item1 + c.Item2 * adcCode;
        }


        public static double Get_mVFromIdealAdcCode(SmEmg.AmpGainE g, double idealAdcCode)
        {
            double gainVal = Gain[g];
             return (idealAdcCode / ADC_CODE_MAX) * (Vref / gainVal) / ANALOG_GAIN;
        }

        /// <summary>
        /// Chains both steps: continuing MedGain with code 1000, 952.9 / 4095 × (1120 /
        /// 0.501187234) / 330 ≈ 1.576.
        /// </summary>
        public static double Get_mV(SmEmg.AmpGainE g, double adcCode)
        {
            double idealAdcCode = GetIdealAdcCode(g, adcCode);
            return Get_mVFromIdealAdcCode(g, idealAdcCode);
        }

    }
}
