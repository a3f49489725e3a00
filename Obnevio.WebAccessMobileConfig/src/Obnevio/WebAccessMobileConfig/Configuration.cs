namespace Obnevio.WebAccessMobileConfig
{
    /// <summary>
    /// The configuration of the application: ConfigurationBase over the settings file named by the
    /// appSettings (see WAConfiguration). <see cref="Instance"/> is the one object every part reads
    /// its settings through.
    /// </summary>
    public class Configuration : ConfigurationBase<Configuration.WAConfiguration>
    {
        public static Configuration Instance { get; } = new Configuration();

        public Configuration()
        {
        }

        /// <summary>A configuration built at once for a cloud account (see CloudConfigurationCache).</summary>
        public Configuration(string account) : base(account)
        {
        }

        /// <summary>
        /// The settings document of ConfigurationBase under the name the parts use
        /// (Configuration.WAConfiguration); it adds nothing.
        /// </summary>
        public new class WAConfiguration : ConfigurationBase<WAConfiguration>.WAConfiguration
        {
            public WAConfiguration()
            {
            }

            public WAConfiguration(string accountid) : base(accountid)
            {
            }
        }
    }
}
