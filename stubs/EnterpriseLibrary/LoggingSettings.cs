// Stand-in for Enterprise Library Logging (not served by any registry): the configuration section
// that Logger reads.
//   <loggingConfiguration logFile="Logs\Shell.log">
//     <listeners>
//       <add name="RI" type="TraceListenerExtension.RITraceListener, TraceListenerExtension"
//            categories="RI" template="{message}" />
//     </listeners>
//   </loggingConfiguration>
using System.Configuration;

namespace Microsoft.Practices.EnterpriseLibrary.Logging.Configuration
{
    public class LoggingSettings : ConfigurationSection
    {
        [ConfigurationProperty("logFile")]
        public string LogFile
        {
            get { return (string)this["logFile"]; }
        }

        [ConfigurationProperty("listeners")]
        [ConfigurationCollection(typeof(ListenerElement))]
        public ListenerElementCollection Listeners
        {
            get { return (ListenerElementCollection)this["listeners"]; }
        }
    }

    public class ListenerElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new ListenerElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ListenerElement)element).Name;
        }
    }

    public class ListenerElement : ConfigurationElement
    {
        [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
        public string Name
        {
            get { return (string)this["name"]; }
        }

        [ConfigurationProperty("type", IsRequired = true)]
        public string Type
        {
            get { return (string)this["type"]; }
        }

        /// <summary>
        /// Unlike Enterprise Library, which routes categories to listeners through its
        /// categorySources section, this stub makes categories a required attribute of the listener
        /// element itself.
        /// </summary>
        [ConfigurationProperty("categories", IsRequired = true)]
        public string Categories
        {
            get { return (string)this["categories"]; }
        }

        [ConfigurationProperty("template")]
        public string Template
        {
            get { return (string)this["template"]; }
        }
    }

    /// <summary>
    /// Names the configuration data class of a custom trace listener.
    /// </summary>
    public class CustomTraceListenerData
    {
    }
}
