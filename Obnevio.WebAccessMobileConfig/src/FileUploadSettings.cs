/*
 * Exposes file upload settings from a configuration node: a save directory and three periods that
 * are stored as minutes. A shared fall-back instance is used when no node exists. The static
 * DefaultSettings object is built through the private constructor, which has no node and sets
 * isDefault; for that instance every getter returns the hard-coded defaults and every setter
 * returns without writing. Instances built from a node read attributes and fall back to the same
 * defaults when an attribute is missing or not a number.
 */
using Obnevio.WebAccessMobileConfig.Util;
using System;
using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    /// <summary>
    /// Represents a FileUploadSettings settings node in WALConfig.xml.
    /// 
    /// NOTE: If you are directly constructing an instance of this class, please be aware its defaults are generally backwards with non-default behavior.
    /// Always check that the object returned by IConfiguration.FileUploadSettings is not the default fall-back version (IsDefault() == false).
    /// </summary>
    public class FileUploadSettings : ConfigNode
    {
        public static FileUploadSettings DefaultSettings;
        static FileUploadSettings()
        {
            // Runs once, on first use of the type. The private constructor passes a null node, so
            // each member checks isDefault before it touches the node.
            DefaultSettings = new FileUploadSettings();
        }


        /// <summary>
        /// Instance field initializers run before any constructor body, so every instance calls
        /// Configuration.Instance.GetTempDirectoryPath(). This includes DefaultSettings, which is
        /// created during the static constructor.
        /// </summary>
        private string defaultSaveDirectory = Configuration.Instance.GetTempDirectoryPath();
        private TimeSpan defaultCleanupTimerInterval = TimeSpan.FromMinutes(30);
        private TimeSpan defaultUploadTimeoutInterval = TimeSpan.FromMinutes(30);
        private TimeSpan defaultRefreshPeriodInterval = TimeSpan.FromMinutes(2);
        /// <summary>
        /// True only for the instance made by the private constructor; it routes every getter to
        /// the defaults and turns every setter into a no-op.
        /// </summary>
        private bool isDefault = false;

        private FileUploadSettings() : base(null) 
        {
            this.isDefault = true;
        }

        public FileUploadSettings(XPathNavigator node) 
            : base(node)
        {
        }

        public string SaveDirectory
        {
            get
            {
                if (this.isDefault)
                    return this.defaultSaveDirectory;

                string path = GetAttribute("SaveDirectory");
                if (string.IsNullOrEmpty(path))
                    return this.defaultSaveDirectory;
                return path;
            }
            set
            {
                if (this.isDefault)
                    return;

                SetAttribute("SaveDirectory", value);
            }
        }

        /// <summary>
        /// If true, this message is not specified in the 
        /// Web.config. In this case, no attempt should be
        /// made to write to this config file.
        /// </summary>
        public bool IsDefault()
        {
            return this.isDefault;
        }

        public TimeSpan CleanupTimerPeriod
        {
            get
            {
                if (this.isDefault)
                    return this.defaultCleanupTimerInterval;

                string value = GetAttribute("CleanupTimerPeriod");
                double period = 0;

                // Only empty or non-numeric text falls back to the default; any parsed number,
                // including zero or a negative one, becomes minutes, so "45" gives a 45-minute
                // period.
                if (string.IsNullOrEmpty(value) || !double.TryParse(value, out period))
                {
                    return this.defaultCleanupTimerInterval;
                }
                return TimeSpan.FromMinutes(period);
            }
            set
            {
                if (this.isDefault)
                    return;

                // Stored as total minutes, so a 90-second TimeSpan is written as 1.5 and read back
                // through TimeSpan.FromMinutes as the same span.
                SetAttribute("CleanupTimerPeriod", value.TotalMinutes.ToString());
            }
        }
        public TimeSpan UploadTimeout
        {
            get
            {
                if (this.isDefault)
                    return this.defaultUploadTimeoutInterval;

                string value = GetAttribute("UploadTimeout");
                double period = 0;

                if (string.IsNullOrEmpty(value) || !double.TryParse(value, out period))
                {
                    return this.defaultUploadTimeoutInterval;
                }

                return TimeSpan.FromMinutes(period);
            }
            set
            {
                if (this.isDefault)
                    return;

                SetAttribute("UploadTimeout", value.TotalMinutes.ToString());
            }
        }
        public TimeSpan RefreshPeriod
        {
            get
            {
                if (this.isDefault)
                    return this.defaultRefreshPeriodInterval;

                string value = GetAttribute("RefreshPeriod");
                double period = 0;

                if (string.IsNullOrEmpty(value) || !double.TryParse(value, out period))
                {
                    return this.defaultRefreshPeriodInterval;
                }

                return TimeSpan.FromMinutes(period);
            }
            set
            {
                if (this.isDefault)
                    return;

                SetAttribute("RefreshPeriod", value.TotalMinutes.ToString());
            }
        }
    }
}
