using System;

namespace BrariVia.BusinessLogic.SoapExtension
{
    public class RegisterSOAP
    {
        ///<summary>
        ///Registers a SoapExtension for all proxies created afterwards, as an entry
        ///under webServices/soapExtensionTypes in the config file would.
        ///</summary>
        public static void RegisterSoapExtension(Type type, int priority, System.Web.Services.Configuration.PriorityGroup group)
        {
            System.Web.Services.Configuration.WebServicesSection wss = System.Web.Services.Configuration.WebServicesSection.Current;
            // Mono answers a fresh copy on the first call and the copy the proxies read on every later one
            wss = System.Web.Services.Configuration.WebServicesSection.Current;

            // A type that is already listed returns here, so calling this twice still leaves one
            // entry.
            foreach (System.Web.Services.Configuration.SoapExtensionTypeElement element in wss.SoapExtensionTypes)
            {
                if (element.Type == type) return;
            }

            // .NET Framework keeps the collection read-only
            System.Reflection.FieldInfo readOnlyField = typeof(System.Configuration.ConfigurationElementCollection).GetField("bReadOnly",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // Where the field does not exist, the flag stays as it is and Add goes ahead.
            if (readOnlyField != null) readOnlyField.SetValue(wss.SoapExtensionTypes, false);

            wss.SoapExtensionTypes.Add(new System.Web.Services.Configuration.SoapExtensionTypeElement(type, priority, group));
        }
    }
}
