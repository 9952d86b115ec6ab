/*
 * Holds the options of a metadata-cleaning profile and keeps its removal dictionary, exclusions
 * dictionary and export database only as Guid references. Each of these is resolved to an object
 * through DatabasesCollection every time the matching property is read. SaveToXml writes each
 * cleaning option and reference id as a child element of a node named after the runtime type.
 * LoadFromXml reads the same element names back through SettingsLoader, so the two methods must
 * change together. Validate, the store, unstore and paste methods, and the id lookup and replace
 * methods all work on these Guid fields, where a default Guid means no reference is set.
 */
using ValriNorExtraction.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using System;
using System.Collections.Generic;
using System.Xml;

namespace DaltaRo.Settings
{
    /// <summary>
    /// Marked serializable; the RemovalDictionary, ExclusionsDictionary and Database properties
    /// hold no state of their own, only the three Guid fields below, so copying those fields copies
    /// the links.
    /// </summary>
    [Serializable]
    public class MetadataCleaningSettings : SettingsProfile
    {
        /// <summary>
        /// A default Guid means no dictionary is linked; the id setter never assigns it, so only
        /// setting RemovalDictionary to null returns the field to this state.
        /// </summary>
        private Guid removalDictionaryId = new Guid();
        /// <summary>
        /// Same unset rule as removalDictionaryId, cleared only through the ExclusionsDictionary
        /// setter.
        /// </summary>
        private Guid exclusionsDictionaryId = new Guid();
        /// <summary>
        /// Same unset rule, cleared only through the Database setter.
        /// </summary>
        private Guid databaseId = new Guid();

        public MetadataCleaningSettings()
        {

        }

        public static event Func<Guid, IDatabase> GetDatabase;
        
        public MetadataCleaningTypes MetadataCleaningType { get; set; }

        public int MaxDegreeOfParallelism { get; set; }

        public bool IsExportToDatabase { get; set; }

        /// <summary>
        /// Validate rejects zero or negative values, and its message gives the unit as seconds.
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// Each CleaningConditions property is written to XML as its integer value and cast back on
        /// load, so renumbering the enum changes the meaning of saved profiles.
        /// </summary>
        public CleaningConditions IsCleanAuthor { get; set; }

        public CleaningConditions IsCleanCreator { get; set; }

        public CleaningConditions IsCleanTitle { get; set; }

        public CleaningConditions IsCleanDescription { get; set; }

        public CleaningConditions IsCleanSubject { get; set; }

        public CleaningConditions IsCleanCustomProperties { get; set; }

        public CleaningConditions IsCleanKeywords { get; set; }

        public CleaningConditions IsCleanComments { get; set; }

        public CleaningConditions IsCleanCompany { get; set; }

        public CleaningConditions IsCleanManager { get; set; }

        public CleaningConditions IsCleanCategory { get; set; }

        public bool IsCleanExifOnImages { get; set; }

        public bool IsRemoveEmbeddedFiles { get; set; }

        public bool IsRemoveAnnotations { get; set; }

        public bool IsDisableHyperlinks { get; set; }

        public bool IsOverrideDocumentTitle { get; set; }

        public bool IsOptimizeResources { get; set; }

        /// <summary>
        /// Written to XML as plain inner text and read back with LoadString.
        /// </summary>
        public string ProducerAlt { get; set; }

        public Guid RemovalDictionaryId 
        {
            get
            {
                return removalDictionaryId;
            }
            set
            {
                // Assigning the default Guid is silently ignored and the previous id stays; for
                // example, loading a profile whose RemovalDictionaryId element holds the default
                // Guid keeps whatever id was set before.
                if (value.Equals(new Guid()) == false)
                {
                    removalDictionaryId = value;
                }
            }
        }

        /// <summary>
        /// Word list which must be removed if contains in source data
        /// </summary>
        public Dictionary RemovalDictionary
        { 
            get
            {
                // With no id linked, no lookup in DatabasesCollection is made.
                if (removalDictionaryId.Equals(new Guid()))
                {
                    return null;
                }

                // If the item found under this id is not a Dictionary, the as cast gives null
                // instead of throwing.
                return DatabasesCollection.GetItem(removalDictionaryId) as Dictionary;
            }
            set
            {
                // Null is the only way to clear the link, since the Guid setter refuses the
                // default value.
                if (value == null)
                {
                    removalDictionaryId = new Guid();
                }
                else
                {
                    // Only the id is kept; every later read fetches the object again from
                    // DatabasesCollection.
                    removalDictionaryId = value.Id;
                }
            } 
        }

        public Guid ExclusionsDictionaryId 
        { 
            get
            {
                return exclusionsDictionaryId;
            }
            set
            {
                // Same rule as RemovalDictionaryId: the default Guid never overwrites a set id.
                if (value.Equals(new Guid()) == false)
                {
                    exclusionsDictionaryId = value;
                }
            }
        }

        /// <summary>
        /// Word list which shouldn't be deleted if we meet then in source data
        /// </summary>
        public Dictionary ExclusionsDictionary 
        { 
            get
            {
                if (exclusionsDictionaryId.Equals(new Guid()))
                {
                    return null;
                }

                // The as cast gives null when the stored item is not a Dictionary.
                return DatabasesCollection.GetItem(exclusionsDictionaryId) as Dictionary;
            }
            set
            {
                if (value == null)
                {
                    exclusionsDictionaryId = new Guid();
                }
                else
                {
                    exclusionsDictionaryId = value.Id;
                }
            }
        }

        public Guid DatabaseId 
        { 
            get
            {
                return databaseId;
            }
            set
            {
                // Same rule as the dictionary ids, written with != instead of Equals.
                if (value != new Guid())
                {
                    databaseId = value;
                }
            }
        }

        public RelationalDatabase Database
        { 
            get
            {
                if (databaseId == new Guid())
                {
                    return null;
                }

                // The as cast gives null when the item under this id is not a RelationalDatabase.
                return DatabasesCollection.GetItem(databaseId) as RelationalDatabase;
            }
            set
            {
                if (value == null)
                {
                    databaseId = new Guid();
                }
                else
                {
                    databaseId = value.Id;
                }
            }
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The root element is named after the runtime type's full name, and the base fields
            // are added to it before this class's options.
            XmlElement xnRoot = xml.CreateElement(this.GetType().FullName);
            xnRoot = base.SaveBaseToXml(xml, xnRoot);

            XmlElement xn = xml.CreateElement("MetadataCleaningType");
            // Enums are written as integers and booleans and Guids through ToString; LoadFromXml
            // reads them back with LoadInteger, LoadBoolean and LoadGuid.
            xn.InnerText = ((int)MetadataCleaningType).ToString();
            xnRoot.AppendChild(xn);

            xn = xml.CreateElement("MaxDegreeOfParallelism");
            xn.InnerText = MaxDegreeOfParallelism.ToString();
            xnRoot.AppendChild(xn);

            xn = xml.CreateElement("Timeout");
            xn.InnerText = Timeout.ToString();
            xnRoot.AppendChild(xn);

            // LoadFromXml passes the same element names to SettingsLoader, but in a different
            // order from the one written here.
            xn = xml.CreateElement("IsCleanTitle");
            xn.InnerText = ((int)IsCleanTitle).ToString();
            xnRoot.AppendChild(xn);

            xn = xml.CreateElement("IsCleanDescription");
            xn.InnerText = ((int)IsCleanDescription).ToString();
            xnRoot.AppendChild(xn);
                                    
            xn = xml.CreateElement("IsCleanCustomProperties");
            xn.InnerText = ((int)IsCleanCustomProperties).ToString();
            xnRoot.AppendChild(xn);

            xn = xml.CreateElement("IsCleanAuthor");
            xn.InnerText = ((int)IsCleanAuthor).ToString();
            xnRoot.AppendChild(xn);

            xn = xml.CreateElement("IsCleanCreator");
            xn.InnerText = ((int)IsCleanCreator).ToString();
            xnRoot.AppendChild(xn);

            xn = xml.CreateElement("IsCleanSubject");
            xn.InnerText = ((int)IsCleanSubject).ToString();
            xnRoot.AppendChild(xn);

            xn = xml.CreateElement("IsCleanKeywords");
            xn.InnerText = ((int)IsCleanKeywords).ToString();
            xnRoot.AppendChild(xn);

            xn = xml.CreateElement("IsCleanCompany");
            xn.InnerText = ((int)IsCleanCompany).ToString();
            xnRoot.AppendChild(xn);

            xn = xml.CreateElement("IsCleanComments");
            xn.InnerText = ((int)IsCleanComments).ToString();
            xnRoot.AppendChild(xn);

            xn = xml.CreateElement("IsCleanManager");
            xn.InnerText = ((int)IsCleanManager).ToString();
            xnRoot.AppendChild(xn);

            xn = xml.CreateElement("IsCleanCategory");
            xn.InnerText = ((int)IsCleanCategory).ToString();
            xnRoot.AppendChild(xn);

            xn = xml.CreateElement("IsCleanExifOnImages");
            xn.InnerText = IsCleanExifOnImages.ToString();
            xnRoot.AppendChild(xn);
            
            xn = xml.CreateElement("IsRemoveEmbeddedFiles");
            xn.InnerText = IsRemoveEmbeddedFiles.ToString();
            xnRoot.AppendChild(xn);

            xn = xml.CreateElement("IsRemoveAnnotations");
            xn.InnerText = IsRemoveAnnotations.ToString();
            xnRoot.AppendChild(xn);

            xn = xml.CreateElement("IsDisableHyperlinks");
            xn.InnerText = IsDisableHyperlinks.ToString();
            xnRoot.AppendChild(xn);

            xn = xml.CreateElement("IsOverrideDocumentTitle");
            xn.InnerText = IsOverrideDocumentTitle.ToString();
            xnRoot.AppendChild(xn);

            xn = xml.CreateElement("IsOptimizeResources");
            xn.InnerText = IsOptimizeResources.ToString();
            xnRoot.AppendChild(xn);

            xn = xml.CreateElement("ProducerAlt");
            xn.InnerText = ProducerAlt;
            xnRoot.AppendChild(xn);

            xn = xml.CreateElement("RemovalDictionaryId");
            // Ids are written even when no link is set, so every saved profile has these elements.
            xn.InnerText = RemovalDictionaryId.ToString();
            xnRoot.AppendChild(xn);

            xn = xml.CreateElement("ExclusionsDictionaryId");
            xn.InnerText = ExclusionsDictionaryId.ToString();
            xnRoot.AppendChild(xn);

            xn = xml.CreateElement("IsExportToDatabase");
            xn.InnerText = IsExportToDatabase.ToString();
            xnRoot.AppendChild(xn);

            xn = xml.CreateElement("DatabaseId");
            xn.InnerText = DatabaseId.ToString();
            xnRoot.AppendChild(xn);

            return xnRoot;
        }

 

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Base fields are read first from the same node, and optional is forwarded to every
            // SettingsLoader call.
            base.LoadBaseToXml(xnMain);

            // The integer is cast to the enum without a range check, so a number with no named
            // member is kept as it is.
            MetadataCleaningType = (MetadataCleaningTypes)SettingsLoader.LoadInteger(xnMain, "MetadataCleaningType", optional);

            MaxDegreeOfParallelism = SettingsLoader.LoadInteger(xnMain, "MaxDegreeOfParallelism", optional);

            Timeout = SettingsLoader.LoadInteger(xnMain, "Timeout", optional);

            IsCleanTitle = (CleaningConditions)SettingsLoader.LoadInteger(xnMain, "IsCleanTitle", optional);

            IsCleanAuthor = (CleaningConditions)SettingsLoader.LoadInteger(xnMain, "IsCleanAuthor", optional);

            IsCleanCreator = (CleaningConditions)SettingsLoader.LoadInteger(xnMain, "IsCleanCreator", optional);

            IsCleanDescription = (CleaningConditions)SettingsLoader.LoadInteger(xnMain, "IsCleanDescription", optional);

            IsCleanSubject = (CleaningConditions)SettingsLoader.LoadInteger(xnMain, "IsCleanSubject", optional);

            IsCleanCustomProperties = (CleaningConditions)SettingsLoader.LoadInteger(xnMain, "IsCleanCustomProperties", optional);

            IsCleanKeywords = (CleaningConditions)SettingsLoader.LoadInteger(xnMain, "IsCleanKeywords", optional);

            IsCleanCompany = (CleaningConditions)SettingsLoader.LoadInteger(xnMain, "IsCleanCompany", optional);

            IsCleanComments = (CleaningConditions)SettingsLoader.LoadInteger(xnMain, "IsCleanComments", optional);

            IsCleanManager = (CleaningConditions)SettingsLoader.LoadInteger(xnMain, "IsCleanManager", optional);

            IsCleanCategory = (CleaningConditions)SettingsLoader.LoadInteger(xnMain, "IsCleanCategory", optional);

            IsCleanExifOnImages = SettingsLoader.LoadBoolean(xnMain, "IsCleanExifOnImages", optional);

            IsRemoveEmbeddedFiles = SettingsLoader.LoadBoolean(xnMain, "IsRemoveEmbeddedFiles", optional);

            IsRemoveAnnotations = SettingsLoader.LoadBoolean(xnMain, "IsRemoveAnnotations", optional);

            IsDisableHyperlinks = SettingsLoader.LoadBoolean(xnMain, "IsDisableHyperlinks", optional);

            IsOverrideDocumentTitle = SettingsLoader.LoadBoolean(xnMain, "IsOverrideDocumentTitle", optional);

            IsOptimizeResources = SettingsLoader.LoadBoolean(xnMain, "IsOptimizeResources", optional);

            ProducerAlt = SettingsLoader.LoadString(xnMain, "ProducerAlt", optional);

            // These go through the Guid setters, which ignore the default Guid, so a saved unset
            // id does not clear a link this object already holds; the same applies to DatabaseId
            // below.
            RemovalDictionaryId = SettingsLoader.LoadGuid(xnMain, "RemovalDictionaryId", optional);

            ExclusionsDictionaryId = SettingsLoader.LoadGuid(xnMain, "ExclusionsDictionaryId", optional);

            IsExportToDatabase = SettingsLoader.LoadBoolean(xnMain, "IsExportToDatabase", optional);

            DatabaseId = SettingsLoader.LoadGuid(xnMain, "DatabaseId", optional);

            // Returns the same instance that was filled in.
            return this;
        }

        public override List<ValidateResult> Validate()
        {
            // Starts from the base class's error list and appends this profile's own checks.
            List<ValidateResult> error = base.Validate();

            // Database is resolved through DatabasesCollection here, so export fails validation
            // both when no id is set and when the id resolves to no RelationalDatabase.
            if (IsExportToDatabase && Database == null)
            {
                error.Add(new ValidateResult("ExportDatabase not set"));
            }

            // Checked whatever the other settings are; a freshly constructed profile has Timeout 0
            // and fails here until it is set.
            if (Timeout <= 0)
            {
                error.Add(new ValidateResult("Timeout must be greater than 0 s"));
            }

            return error;
        }
        #region #ICopyable impl

        /// <summary>
        /// Holds the resolved database object between StoreItems and UnStoreItems so a copied
        /// profile can carry it; it is not written to XML.
        /// </summary>
        public RelationalDatabase StoredDatabase { get; set; }

        public override void StoreItems()
        {
            base.StoreItems();

            // The id is resolved at this point; if no link is set or it resolves to nothing, null
            // is stored and UpdateFromStored later does nothing for the database.
            StoredDatabase = Database;
        }

        public override void UnStoreItems()
        {
            base.UnStoreItems();

            // Drops the held object once the copy no longer needs it.
            StoredDatabase = null;
        }

        public override void UpdateFromStored(RulePasteLogic logic)
        {
            // Only the database is handled here; the dictionary ids are left as they are.
            switch (logic)
            {
                case RulePasteLogic.CreateNewOnPaste:
                    if(StoredDatabase != null)
                    {
                        // The object is added with false as the second argument, and DatabaseId is
                        // then pointed at the added item's Id.
                        DatabasesCollection.AddItemGlobal(StoredDatabase, false);

                        DatabaseId = StoredDatabase.Id;
                    }
                    break;
                case RulePasteLogic.UseExistingOnly:
                    if (StoredDatabase != null)
                    {
                        // Same steps as CreateNewOnPaste, but with true as the second argument.
                        DatabasesCollection.AddItemGlobal(StoredDatabase, true);

                        DatabaseId = StoredDatabase.Id;
                    }
                    break;
                case RulePasteLogic.UpdateExisting:
                    if (StoredDatabase != null)
                    {
                        // Replaces the global item with the stored one; DatabaseId is left
                        // unchanged here.
                        DatabasesCollection.ReplaceItemGlobal(StoredDatabase);
                    }
                    break;
                // Any other paste logic leaves the profile untouched.
                default:
                    break;
            }
        }
        #endregion
        #region #IRenamable impl

        public override bool HasDatabaseId(Guid id)
        {
            // The base profile's references are checked first, then this profile's own DatabaseId;
            // dictionary ids are covered by ContainsDictionaryId instead.
            if(base.HasDatabaseId(id))
            {
                return true;
            }

            return DatabaseId.Equals(id);
        }

        public override void ReplaceDatabaseId(Guid oldId, Guid newId)
        {
            // The base replacement runs first; if newId is the default Guid, the setter keeps the
            // old id.
            base.ReplaceDatabaseId(oldId, newId);

            if (DatabaseId.Equals(oldId))
            {
                DatabaseId = newId;
            }
        }
        #endregion

        /// <summary>
        /// Checks both dictionary slots; for example, with neither dictionary linked and id equal
        /// to the default Guid, the first check already returns true.
        /// </summary>
        public bool ContainsDictionaryId(Guid id)
        {
            if (RemovalDictionaryId.Equals(id))
            {
                return true;
            }

            if (ExclusionsDictionaryId.Equals(id))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Both slots are checked independently, so a dictionary linked in both is repointed in
        /// both, and a default newId is ignored by the setters.
        /// </summary>
        public void ReplaceDictionaryId(Guid oldId, Guid newId)
        {
            if (RemovalDictionaryId.Equals(oldId))
            {
                RemovalDictionaryId = newId;
            }

            if (ExclusionsDictionaryId.Equals(oldId))
            {
                ExclusionsDictionaryId = newId;
            }
        }
    }
}
