/*
 * Application settings persisted as XML through XmlSerializer, so each public read-write property
 * becomes one saved element. LoadSettings returns the file's contents, or a fresh instance with
 * defaults when the file is missing or anything fails while reading it. SaveSettings overwrites
 * the file and reports success as a bool. The directory, standby and unit properties raise
 * PropertyChanged only when their value actually changes; the map center and zoom raise nothing.
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.IO;
using MiteVia.Map;
using System.Reflection;

namespace MiteVia
{
    [Serializable]
    public class Settings : System.ComponentModel.INotifyPropertyChanged
    {
        private PointLatLng lastMapCenterPosition;
        /// <summary>
        /// Last Center Location on Map Control
        /// </summary>
        public PointLatLng LastMapCenterPosition
        {
            get { return lastMapCenterPosition; }
            set { lastMapCenterPosition = value; }
        }

        private int lastMapZoom;
        /// <summary>
        /// Last ZoomLevel on Map Control
        /// </summary>
        public int LastMapZoom
        {
            get { return lastMapZoom; }
            set { lastMapZoom = value; }
        }

        private string logDirectory;
        /// <summary>
        /// Directory of Log files
        /// </summary>
        public string LogDirectory
        {
            get { return logDirectory; }
            set
            {
                // Assigning the same value raises no event; the other notifying setters follow the
                // same rule.
                if (logDirectory != value)
                {
                    logDirectory = value;
                    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("LogDirectory"));
                }
            }
        }

        private string mapDirectory;
        /// <summary>
        /// Directory of Map files
        /// </summary>
        public string MapDirectory
        {
            get { return mapDirectory; }
            set
            {
                if (mapDirectory != value)
                {
                    mapDirectory = value;
                    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("MapDirectory"));
                }
            }
        }

        private bool preventStandby;
        public bool PreventStandby
        {
            get { return preventStandby; }
            set
            {
                if (preventStandby != value)
                {
                    preventStandby = value;
                    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("PreventStandby"));
                }
            }
        }

        private Units displayUnits;
        /// <summary>
        /// Meter or Foot
        /// </summary>
        public Units DisplayUnits
        {
            get { return displayUnits; }
            set
            {
                if (displayUnits != value)
                {
                    displayUnits = value;
                    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("DisplayUnits"));
                }
            }
        }

        public static Settings LoadSettings(string filename)
        {
            if (File.Exists(filename))
            {
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(Settings));
                    using (FileStream fs = new FileStream(filename, FileMode.Open))
                    {
                        Settings setting = (Settings)serializer.Deserialize(fs);
                        fs.Close();
                        return setting;
                    }
                }
                catch
                {
                    //will create a default setting
                }
            }

            // Reached when the file is missing or any exception occurred while opening or
            // deserializing it; the caller cannot tell a corrupt file from a missing one.
            Settings newSettings = new Settings();
            SetDefaultSettings(newSettings);
            return newSettings;
        }
        public static bool SaveSettings(string filename, Settings setting)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Settings));
                // false overwrites any existing file instead of appending to it.
                using (StreamWriter writer = new StreamWriter(filename, false))
                {
                    serializer.Serialize(writer, setting);
                    writer.Close();
                }
                return true;
            }
            catch
            {
                // Any failure, including serialization or access errors, becomes false.
                return false;
            }
        }

        /// <summary>
        /// Fills in defaults on a fresh instance whose PropertyChanged has no subscribers yet, so
        /// the notifications go nowhere. DisplayUnits is not set and keeps the enum's zero value.
        /// </summary>
        private static void SetDefaultSettings(Settings settings)
        {
            // CodeBase is a URI, so Uri.LocalPath turns it into a file path; Maps and Logs end up
            // beside the executing assembly.
            settings.MapDirectory = Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath), "Maps");
            settings.LogDirectory = Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath), "Logs");
            settings.LastMapZoom = 3;
            settings.LastMapCenterPosition = new PointLatLng(20, 12);
            settings.PreventStandby = true;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Copying to a local means a handler removed on another thread between the check and
            // the call cannot leave a null delegate.
            System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, e);
        }
    }
}
