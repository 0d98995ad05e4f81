/*
 * Holds one PLC frame as a hex string and decodes its fields from fixed character offsets, with
 * two hex digits per byte. Each decoded getter reparses currentStringPLC, so it always reflects
 * the current frame. Only a change of that string is announced, through MessagingCenter; no
 * PropertyChanged is raised for the decoded values.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace zaldator.Utils
{
    public class TramaPLC: NotifyPropertyChanged
    {

        private int _consigna{get;set;}
        public int consigna
        {
            get
            {
                return _consigna;
            }
            // Every set sends canviConsigna with the App as sender and the new value, then raises
            // PropertyChanged, even when the value is unchanged.
            set
            {
                _consigna = value;
                MessagingCenter.Send((App)Application.Current, "canviConsigna", value);
                OnPropertyChanged("consigna");
            }
        }

        private int _kgNHa { get; set; }
        public int kgNHa
        {
            get
            {
                return _kgNHa;
            }
            set
            {
                _kgNHa = value;
                OnPropertyChanged("kgNHa");
            }
        }
        private string _currentStringPLC { get; set; }
        public string currentStringPLC {
            get
            {
                return _currentStringPLC;
            }
            set
            {
                // Only a different string sends canviStringPLC, with this frame as sender, so
                // reassigning the same frame is silent.
                if (_currentStringPLC != value)
                {
                    _currentStringPLC = value;
                    MessagingCenter.Send(this, "canviStringPLC");
                }
            }
        }

        /// <summary>
        /// Reads characters 2–3 as a hex byte, so "0C" gives 12. A frame shorter than a field's end
        /// makes Substring throw, and non-hex digits make the parse throw.
        /// </summary>
        public int nDeBytesALlegir
        {
            get { return Int32.Parse(currentStringPLC.Substring(2, 2), NumberStyles.HexNumber); }
           
        }
       
        public string tipusDeTrama
        {
            get { return currentStringPLC.Substring(4, 2); }
        }

        /// <summary>
        /// The eight characters at positions 6–13 are returned as text, without parsing.
        /// </summary>
        public string idInternPLC
        {
            get { return currentStringPLC.Substring(6, 8); }
        }
        public int estatSensors
        {
            get { return Int32.Parse(currentStringPLC.Substring(14, 2), NumberStyles.HexNumber); }
        }

        /// <summary>
        /// Each single-byte field reads the two characters after the previous one, from 16 up to
        /// 28–29 for D8, giving 0–255.
        /// </summary>
        public int sensorLinealObertura
        {
            get { return Int32.Parse(currentStringPLC.Substring(16, 2), NumberStyles.HexNumber); }
        }
        public int cabalimetre
        {
            get { return Int32.Parse(currentStringPLC.Substring(18, 2), NumberStyles.HexNumber); }
        }
        public int conductimetre
        {
            get { return Int32.Parse(currentStringPLC.Substring(20, 2), NumberStyles.HexNumber); }
        }
        public int litres
        {
            get { return Int32.Parse(currentStringPLC.Substring(22, 2), NumberStyles.HexNumber); }
        }
        public int kgN
        {
            get { return Int32.Parse(currentStringPLC.Substring(24, 2), NumberStyles.HexNumber); }
        }

        public int kmH
        {
            get { return Int32.Parse(currentStringPLC.Substring(26, 2), NumberStyles.HexNumber); }
        }
        public int D8
        {
            get { return Int32.Parse(currentStringPLC.Substring(28, 2), NumberStyles.HexNumber); }
        }
        /// <summary>
        /// In a calibration reply the conductivity zero (µS) and the REDOX zero (mV) stand where a
        /// status frame has conductimetre and D8.
        /// </summary>
        public int zeroCON
        {
            get { return conductimetre; }
        }
        public int zeroREDOX
        {
            get { return D8; }
        }
        public string estatDescarregaPosterior
        {
            // Tests bits of the status byte at 14–15. For "0B" (binary 1011), bit 0 is set, so
            // this reads Obert, while bit 2 is clear, so estatSensorDescarrega reads Tancat.
            get { return (Convert.ToInt32(currentStringPLC.Substring(14, 2), 16) & 0x01) == 0 ? "Tancat" : "Obert"; }
        }

        public string estatSensorCarrega
        {
            get { return (Convert.ToInt32(currentStringPLC.Substring(14, 2), 16) & 0x02) == 0 ? "Tancat" : "Obert"; }
        }
        public string estatSensorDescarrega
        {
            get { return (Convert.ToInt32(currentStringPLC.Substring(14, 2), 16) & 0x04) == 0 ? "Tancat" : "Obert"; }
        }
        public string estatSensorCarregaLateral
        {
            // This bit is read the other way round: set gives Tancat and clear gives Obert, so
            // "0B" reads Tancat here.
            get { return (Convert.ToInt32(currentStringPLC.Substring(14, 2), 16) & 0x08) == 0 ? "Obert" : "Tancat"; }
        }

        public TramaPLC(string _current)
        {
            // Assigning through the property sends canviStringPLC during construction, unless
            // _current is null, which equals the initial value and changes nothing.
            currentStringPLC = _current;
        }

    }
}
