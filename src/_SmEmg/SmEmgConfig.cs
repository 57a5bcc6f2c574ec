/*
 * Holds a device's identity and state as change-notifying properties and persists them as INI
 * through Sini.IniFile. Each setter returns early when the value is unchanged; otherwise it raises
 * PropertyChanged. Raising it for any property other than Modified also sets Modified, so Modified
 * tracks unsaved edits. SaveIni writes the object and clears Modified, and ReadIni builds a new
 * instance from a file or returns null.
 */
using NLog;
using SmLib.Ini.Attributes;
using System;
using System.ComponentModel;
using System.IO;

namespace SmartEmgLib._SmEmg
{
    public class SmEmgConfig : INotifyPropertyChanged
    {
        int _ver = 1;
        int _productId;
        int _serial;
        string _macAddress;
        string _name;
        bool _active;
        bool _modified;

        /// <summary>
        /// Leaves every field at its default, with Ver at 1.
        /// </summary>
        public SmEmgConfig()
        {

        }

        /// <summary>
        /// productId arrives as ushort and is stored widened to int. No handler can be attached
        /// yet, so these setters leave Modified false.
        /// </summary>
        public SmEmgConfig(ushort productId, int serial, string macAddress, string name, bool attivo)
        {            
            ProductId = productId;
            Serial = serial;
            MacAddress = macAddress;
            Name = name;
            Active = attivo;

        }

        public int Ver
        {
            get
            {
                return _ver;
            }
            set
            {

                if (_ver == value)
                    return;

                _ver = value;
                OnPropertyChanged(nameof(Ver));

            }
        }
        public int ProductId
        {
            get
            {
                return _productId;
            }
            set
            {

                if (_productId == value)
                    return;

                _productId = value;
                OnPropertyChanged(nameof(ProductId));

            }
        }
        public int Serial
        {
            get
            {
                return _serial;
            }
            set
            {

                if (_serial == value)
                    return;

                _serial = value;
                OnPropertyChanged(nameof(Serial));

            }
        }
        public string MacAddress
        {
            get
            {
                return _macAddress;
            }
            set
            {
                if (string.Equals(_macAddress, value))
                    return;

                _macAddress = value;
                OnPropertyChanged(nameof(MacAddress));

            }
        }
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (string.Equals(_name, value))
                    return;

                _name = value;
                OnPropertyChanged(nameof(Name));

            }
        }
        public bool Active
        {
            get
            {
                return _active;
            }
            set
            {

                if (_active == value)
                    return;

                _active = value;
                OnPropertyChanged(nameof(Active));

            }
        }

        /// <summary>
        /// IniIgnore keeps this flag out of the INI content, so it is neither written nor read
        /// back.
        /// </summary>
        [IniIgnore]
        public bool Modified
        {
            get
            {
                return _modified;
            }
            set
            {

                if (_modified == value)
                    return;

                _modified = value;
                OnPropertyChanged(nameof(Modified));

            }
        }

        /// <summary>
        /// An existing file at path is deleted before the new content is written; if writing
        /// throws, Modified keeps its previous value.
        /// </summary>
        public void SaveIni(string path, bool overwrite = true)
        {

            var ini = Sini.IniFile.ToIni(this);
            if (File.Exists(path))
                File.Delete(path);
            ini.Write(path);
            // Clearing Modified raises PropertyChanged for Modified itself, and the check in
            // OnPropertyChanged keeps that from setting it back to true.
            Modified = false;

        }

        public static SmEmgConfig ReadIni(string path)
        {


            // Any exception while reading or mapping the file is logged with message and stack
            // trace and becomes a null result, so callers must check for null.
            try
            {
                return Sini.IniFile.ToObject<SmEmgConfig>(path);
            }
            catch (Exception e)
            {
                AnotarLogger.Error(e.Message);
                AnotarLogger.Error(e.StackTrace);
            }
            return null;

        }

        public event PropertyChangedEventHandler PropertyChanged;
        public virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            // Modified is marked only when at least one handler is subscribed; edits made with no
            // listener leave it unchanged.
            if (handler != null)
            {
                // Skipping Modified stops its own setter from recursing through this method.
                if (propertyName != nameof(Modified))
                {
                    Modified = true;
                }
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private static Logger AnotarLogger = LogManager.GetLogger("SmartEmgLib._SmEmg.SmEmgConfig");
    }
}
