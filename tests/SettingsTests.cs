/*
 * Checks MetadataCleaningSettings outside a run: a save, load and save again round trip through
 * XML, the messages Validate returns, and how pasting with CreateNewOnPaste re-registers the
 * linked database.
 */
using System;
using System.Linq;
using System.Xml;
using CECommon.Helpers;
using CECommon.Settings;
using DaltaRo.Settings;
using ValriNorExtraction.Settings;
using Xunit;

namespace DaltaRo.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SavedSettingsLoadBackWithTheSameValues()
        {
            // Values differ from the defaults, so a field lost on load would change the XML or the
            // tuples compared below.
            var settings = Host.Settings(MetadataCleaningTypes.PartialCleaning, CleaningConditions.CleanConditionallyByRegex);
            settings.IsCleanCompany = CleaningConditions.DoNotClean;
            settings.IsOptimizeResources = false;
            settings.RemovalDictionaryId = Guid.NewGuid();
            settings.ExclusionsDictionaryId = Guid.NewGuid();
            settings.DatabaseId = Guid.NewGuid();
            settings.IsExportToDatabase = true;
            var xml = new XmlDocument();
            xml.AppendChild(settings.SaveToXml(xml));

            var loaded = (MetadataCleaningSettings)new MetadataCleaningSettings().LoadFromXml(xml.DocumentElement, false);

            var saved = new XmlDocument();
            saved.AppendChild(loaded.SaveToXml(saved));
            // Saving the loaded copy again must give identical XML. This covers every saved field,
            // not only the ones compared next.
            Assert.Equal(xml.OuterXml, saved.OuterXml);
            Assert.Equal((MetadataCleaningTypes.PartialCleaning, CleaningConditions.DoNotClean, false, "Cleaner"), (loaded.MetadataCleaningType, loaded.IsCleanCompany, loaded.IsOptimizeResources, loaded.ProducerAlt));
            Assert.Equal((settings.RemovalDictionaryId, settings.ExclusionsDictionaryId, settings.DatabaseId), (loaded.RemovalDictionaryId, loaded.ExclusionsDictionaryId, loaded.DatabaseId));
        }

        [Fact]
        public void ValidateReportsTimeoutAndUnregisteredDatabase()
        {
            var settings = Host.Settings();
            // The Host defaults validate with no errors.
            Assert.Empty(settings.Validate());

            settings.Timeout = 0;
            settings.IsExportToDatabase = true;
            // A fresh Guid names no registered database, which gives "ExportDatabase not set", and
            // Timeout 0 gives the second message. The assert also fixes their order.
            settings.DatabaseId = Guid.NewGuid();

            Assert.Equal(new[] { "ExportDatabase not set", "Timeout must be greater than 0 s" }, settings.Validate().Select(e => e.Message));
        }

        [Fact]
        public void PastingWithCreateNewOnPasteRegistersTheDatabaseAsANewOne()
        {
            var database = new RelationalDatabase { ConnectionString = "Data Source=results.db" };
            DatabasesCollection.AddItemGlobal(database, true);
            var settings = Host.Settings();
            settings.Database = database;
            settings.StoreItems();

            // The clone stands for the pasted copy; the original settings must not change.
            var pasted = ObjectCopier.Clone(settings);
            pasted.UpdateFromStored(RulePasteLogic.CreateNewOnPaste);

            // After the paste, the copy points to a database with a new Id but the same connection
            // string, while the original still holds the first object.
            Assert.NotEqual(database.Id, pasted.DatabaseId);
            Assert.Equal(database.ConnectionString, pasted.Database.ConnectionString);
            Assert.Same(database, settings.Database);
        }
    }
}
