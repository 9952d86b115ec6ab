using System;
using System.IO;
using CECommon.Structures;
using MelbeTor.Structures;
using Microsoft.Data.Sqlite;
using ValriNorExtraction.Settings;
using Xunit;

namespace DaltaRo.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// Returns the first column of the first row. SQLite integers come back as long, hence the
        /// 1L in the asserts.
        /// </summary>
        private static object Scalar(SqliteConnection connection, string sql)
        {
            using var command = new SqliteCommand(sql, connection);
            return command.ExecuteScalar();
        }

        [Fact]
        public void ResultsAreRecordedOnTheDocumentRows()
        {
            var folder = TestFiles.Folder();
            var databasePath = Path.Combine(folder, "results.db");
            // With Pooling=False, disposing the connection really closes the file instead of
            // returning it to a pool.
            using var connection = new SqliteConnection("Data Source=" + databasePath + ";Pooling=False");
            connection.Open();
            using (var command = new SqliteCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Brateria", "Metadata", "schema.sql")), connection))
            {
                command.ExecuteNonQuery();
            }
            // Ids 1 to 5 are seeded, but documents run only with ids 1, 2, 3 and 5. Row 4 keeps
            // its defaults, which the fourth assert expects as "0|0|".
            for (int id = 1; id <= 5; id++)
            {
                using var command = new SqliteCommand("INSERT INTO DocumentFiles (Id) VALUES ($id)", connection);
                command.Parameters.AddWithValue("$id", id);
                command.ExecuteNonQuery();
            }
            // Two image rows for file 1, on pages 1 and 2. Only page 1, image 1 is listed on the
            // PDF's metadata, so the last assert expects IsReplaced "1,0" in page order.
            for (int page = 1; page <= 2; page++)
            {
                using var command = new SqliteCommand("INSERT INTO DocumentImages (DocumentFileId, PageNumber, ImageIndex) VALUES (1, $page, 1)", connection);
                command.Parameters.AddWithValue("$page", page);
                command.ExecuteNonQuery();
            }
            var unsupported = Path.Combine(folder, "note.txt");
            File.WriteAllText(unsupported, "note");
            var pdf = Host.Document(TestFiles.Pdf(folder), 1);
            pdf.Media[0].Metadata.Images.Add(new PdfImageMetadata { PageNumber = 1, ImageIndex = 1 });
            var withoutMetadata = Host.Document(TestFiles.Xlsx(folder), 5);
            // A document with null metadata. Its row (id 5) is still expected to get Status 1,
            // with IsImagesCleaned left at 0.
            withoutMetadata.Media[0].Metadata = null;
            var database = new RelationalDatabase { ConnectionString = "Data Source=" + databasePath };
            DatabasesCollection.AddItemGlobal(database, true);
            var settings = Host.Settings();
            settings.Database = database;
            settings.IsExportToDatabase = true;

            // ignoreErrors is true, so the .txt document (id 3) ends as Status 2 with its note and
            // does not stop the other three.
            Host.Run(settings, true, pdf, Host.Document(TestFiles.Docx(folder), 2), Host.Document(unsupported, 3), withoutMetadata);

            Assert.Equal("1|1|1|" + pdf.Media[0].Metadata.HashOut, Scalar(connection, "SELECT Status || '|' || IsMetadataCleaned || '|' || IsImagesCleaned || '|' || HashOut FROM DocumentFiles WHERE Id = 1"));
            // The docx row must name Author among RemovedFields and carry a hash.
            Assert.Equal(1L, Scalar(connection, "SELECT Status FROM DocumentFiles WHERE Id = 2 AND IsMetadataCleaned = 1 AND RemovedFields LIKE '%Author%' AND HashOut IS NOT NULL"));
            Assert.Equal("2|0|Unsupported file type: .txt", Scalar(connection, "SELECT Status || '|' || IsMetadataCleaned || '|' || MetadataCleanedNote FROM DocumentFiles WHERE Id = 3"));
            Assert.Equal("0|0|", Scalar(connection, "SELECT Status || '|' || IsMetadataCleaned || '|' || IFNULL(HashOut, '') FROM DocumentFiles WHERE Id = 4"));
            Assert.Equal(1L, Scalar(connection, "SELECT Status FROM DocumentFiles WHERE Id = 5 AND IsImagesCleaned = 0"));
            Assert.Equal("1,0", Scalar(connection, "SELECT GROUP_CONCAT(IsReplaced) FROM (SELECT IsReplaced FROM DocumentImages ORDER BY PageNumber)"));
        }
    }
}
