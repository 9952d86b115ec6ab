// Stand-in for the document-processing host's SDK (CECommon.Settings): the base settings profile that
// saves, loads and checks its own name, and the loader that reads one child element of a settings node.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace CECommon.Settings
{
    public interface ISettingsObject
    {
        XmlElement SaveToXml(XmlDocument xml);
        ISettingsObject LoadFromXml(XmlNode xnMain, bool optional);
    }

    public enum RulePasteLogic { CreateNewOnPaste, UseExistingOnly, UpdateExisting }

    public class ValidateResult
    {
        public ValidateResult(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    [Serializable]
    public abstract class SettingsProfile : ISettingsObject
    {
        public string Name { get; set; }

        public abstract XmlElement SaveToXml(XmlDocument xml);

        public abstract ISettingsObject LoadFromXml(XmlNode xnMain, bool optional);

        protected XmlElement SaveBaseToXml(XmlDocument xml, XmlElement xnRoot)
        {
            XmlElement xn = xml.CreateElement("Name");
            xn.InnerText = Name;
            xnRoot.AppendChild(xn);
            return xnRoot;
        }

        protected void LoadBaseToXml(XmlNode xnMain)
        {
            Name = SettingsLoader.LoadString(xnMain, "Name", true);
        }

        public virtual List<ValidateResult> Validate()
        {
            var errors = new List<ValidateResult>();
            if (string.IsNullOrWhiteSpace(Name))
            {
                errors.Add(new ValidateResult("Name not set"));
            }
            return errors;
        }

        public virtual void StoreItems()
        {
        }

        public virtual void UnStoreItems()
        {
        }

        public virtual void UpdateFromStored(RulePasteLogic logic)
        {
        }

        public virtual bool HasDatabaseId(Guid id)
        {
            return false;
        }

        public virtual void ReplaceDatabaseId(Guid oldId, Guid newId)
        {
        }
    }

    public static class SettingsLoader
    {
        public static int LoadInteger(XmlNode xnMain, string name, bool optional)
        {
            string text = Read(xnMain, name, optional);
            return text == null ? 0 : int.Parse(text, CultureInfo.InvariantCulture);
        }

        public static bool LoadBoolean(XmlNode xnMain, string name, bool optional)
        {
            string text = Read(xnMain, name, optional);
            return text != null && bool.Parse(text);
        }

        public static string LoadString(XmlNode xnMain, string name, bool optional)
        {
            return Read(xnMain, name, optional);
        }

        public static Guid LoadGuid(XmlNode xnMain, string name, bool optional)
        {
            string text = Read(xnMain, name, optional);
            return text == null ? Guid.Empty : Guid.Parse(text);
        }

        private static string Read(XmlNode xnMain, string name, bool optional)
        {
            XmlElement element = xnMain[name];
            if (element == null && !optional)
            {
                throw new XmlException("Setting not found: " + name);
            }
            return element?.InnerText;
        }
    }
}
