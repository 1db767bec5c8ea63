/*
 * Plugs into the .NET settings system. GetPropertyValues reads each setting's serialized text from
 * the shared XML file when settings load and marks every value unchanged. SetPropertyValues reads
 * the file again at save time, adds the userSettings and group elements if they are missing, and
 * updates only the dirty entries before writing. Settings whose context gives different GroupName
 * values sit in separate sections.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace MelleVan.Properties
{
    /// <summary>
    /// One settings file for all programs: CommonApplicationData\Belbenor\user.config in the standard
    /// user.config XML (configuration/userSettings/GroupName/setting/value). Values missing from the
    /// file keep their defaults. Only changed values are written, into the file as it is on disk, so
    /// what another program saved stays, and a Reset (which saves before it reloads) wipes nothing.
    /// </summary>
    internal class CustomSettingsProvider : SettingsProvider
    {
        /// <summary>
        /// The path is machine-wide and the same for every user and program. XDocument.Save does
        /// not create folders, so the Belbenor folder must exist before the first save.
        /// </summary>
        private static readonly string UserConfigPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Belbenor\\user.config";

        public override string ApplicationName
        {
            // The name depends on the running program but plays no part in the file path. Any
            // value assigned through the setter is ignored.
            get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Name; }
            set { }
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            // Registers the provider under the assembly name, whatever name the configuration
            // passes in.
            base.Initialize(ApplicationName, config);
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            // A missing file or group gives a null section, so every setting below keeps its
            // default.
            var section = File.Exists(UserConfigPath) ? XDocument.Load(UserConfigPath).Root.Element("userSettings")?.Element((string)context["GroupName"]) : null;
            var values = new SettingsPropertyValueCollection();
            foreach (SettingsProperty setting in collection)
            {
                // Loaded values start out not dirty, so a save rewrites only the settings the
                // program has changed.
                var value = new SettingsPropertyValue(setting) { IsDirty = false };
                var stored = section?.Elements("setting").FirstOrDefault(s => (string)s.Attribute("name") == setting.Name);
                if (stored != null)
                    value.SerializedValue = (string)stored.Element("value");
                values.Add(value);
            }
            return values;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            // The file is read again from disk instead of reusing what GetPropertyValues loaded. A
            // missing file starts from an empty configuration root.
            XDocument doc = File.Exists(UserConfigPath) ? XDocument.Load(UserConfigPath) : new XDocument(new XElement("configuration"));
            XElement userSettings = doc.Root.Element("userSettings") ?? new XElement("userSettings");
            if (userSettings.Parent == null)
                doc.Root.Add(userSettings);
            XElement section = userSettings.Element((string)context["GroupName"]) ?? new XElement((string)context["GroupName"]);
            if (section.Parent == null)
                userSettings.Add(section);

            foreach (SettingsPropertyValue value in collection)
            {
                if (!value.IsDirty)
                    continue;
                var stored = section.Elements("setting").FirstOrDefault(s => (string)s.Attribute("name") == value.Name);
                if (stored == null)
                {
                    // serializeAs is written only when the entry is first created.
                    stored = new XElement("setting", new XAttribute("name", value.Name), new XAttribute("serializeAs", value.Property.SerializeAs.ToString()));
                    section.Add(stored);
                }
                // A null serialized value is stored as an empty value element.
                stored.SetElementValue("value", value.SerializedValue?.ToString() ?? "");
                value.IsDirty = false;
            }
            // Saves the whole document, including entries of other groups loaded with it.
            doc.Save(UserConfigPath);
        }
    }
}
