/*
 * Checks how MappingManager stores saved maps and the DataParser and ParsedResult rules that
 * mapping relies on. Every test starts with no saved maps because the constructor deletes the
 * shared Mappings.xml under the common application data folder. Map builds a Mapping with one name
 * and one entry per column. Directory-only maps and mailbox maps are kept apart, chosen by the
 * boolean passed to SaveMap, LoadMaps and RemoveMapByName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UserImportTool;
using Xunit;

namespace UserImportSuite.Tests
{
    /// <summary>
    /// Saved maps in the settings' mapping file, and the parsing rules that mapping rests on.
    /// </summary>
    public class ToolMappingTests
    {
        public ToolMappingTests()
        {
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValteMex", "UserImportTool", "Mappings.xml"));
        }

        private static Mapping Map(string name, bool adOnly, params string[] columns)
        {
            var mapping = new Mapping { IsAdOnly = adOnly };
            // For example, the column "Title" gives Name "title", Description and MappedName
            // "Title", and type DirectoryString.
            mapping.Add(name, columns.Select(c => new MappingDataUIObject { Name = c.ToLowerInvariant(), Description = c, MappedName = c, Type = "DirectoryString" }).ToList());
            return mapping;
        }

        [Fact]
        public void MapsAreSavedListedRenamedAndRemoved()
        {
            var first = Map("First", true, "Title");
            var second = Map("He said \"it's\"", true, "Title", "Department");
            MappingManager.SaveMap(first, true);
            MappingManager.SaveMap(second, true);
            MappingManager.SaveMap(Map("Mailboxes", false, "Office"), false);

            // The map saved later is expected to be listed first, and the mailbox map saved with
            // false does not appear in the directory list.
            Assert.Equal(new[] { "He said \"it's\"", "First" }, MappingManager.LoadMaps(true).Select(m => m.Name));
            Assert.Equal("Office", MappingManager.LoadMaps(false).Single().MappingData.Single().MappedName);
            // IsValidName is false for a name already in use, here one containing quotes and an
            // apostrophe.
            Assert.False(MappingManager.IsValidName("He said \"it's\""));
            Assert.True(MappingManager.IsValidName("Other"));
            // A stored map counts as identical only when both its columns and its directory-only
            // flag match.
            Assert.True(MappingManager.IsMappingsIdentical(Map("First", true, "Title")));
            Assert.False(MappingManager.IsMappingsIdentical(Map("First", true, "Department")));
            Assert.False(MappingManager.IsMappingsIdentical(Map("First", false, "Title")));

            MappingManager.RenameMap("Renamed", first);
            // After renaming, the map keeps its place in the list.
            Assert.Equal(new[] { "He said \"it's\"", "Renamed" }, MappingManager.LoadMaps(true).Select(m => m.Name));

            MappingManager.RemoveMap(second);
            MappingManager.RemoveMapByName("Renamed", true);
            Assert.Empty(MappingManager.LoadMaps(true));
            // Removing a name that is no longer stored is expected to throw a plain Exception.
            Assert.Throws<Exception>(() => MappingManager.RemoveMapByName("Renamed", true));
        }

        [Fact]
        public void SavingUnderATakenNameReplacesTheMap()
        {
            MappingManager.SaveMap(Map("Same", true, "Title"), true);
            MappingManager.SaveMap(Map("Same", true, "Department"), true);
            MappingManager.SaveMap(Map("Same", false, "Office"), false);

            // Saving the same name again in the directory set replaces the earlier map, and the
            // mailbox map of that name stays in its own set.
            Assert.Equal("Department", MappingManager.LoadMaps(true).Single().MappingData.Single().Description);
        }

        [Fact]
        public void CsvParsingKeepsTheHeaderSkipsCommentsAndTrims()
        {
            // The header has a padded field, the line starting with # is a comment, a quoted field
            // contains a comma, and the last row has only one field.
            var file = Tool.UsersFile(".csv", "Name, Title ", "# a comment", "\"Smith, Ann\",  Engineer", "Bob");

            var parsed = new DataParser().ParseData(file);

            // Header plus two data rows gives 3, because the comment line is not counted.
            Assert.Equal(3, parsed.RowsCount);
            Assert.Equal(new[] { "Name", "Title" }, parsed[0]);
            Assert.Equal("Smith, Ann", parsed[1, 0]);
            Assert.Equal("Engineer", parsed[1, 1]);
            // A short row is padded with empty strings up to the header's width.
            Assert.Equal(string.Empty, parsed[2, 1]);
            // Any extension other than the supported ones, here .txt, is rejected with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => new DataParser().ParseData("users.txt"));
        }

        [Fact]
        public void MatchFindsHeadersThatNameServerProperties()
        {
            var parsed = new ParsedResult();
            parsed.Add(new[] { "Title", "title", "Unknown" });

            // Match pairs headers with the given server property names, and only the exact header
            // Title, at column 0, is expected in the result.
            parsed.Match(new[] { "Title", "Department" });

            Assert.True(parsed.HasFieldNames);
            Assert.Equal(new Dictionary<string, int> { { "Title", 0 } }, parsed.NameIndexPairs);
            // A later Match that finds no names clears HasFieldNames again.
            parsed.Match(new[] { "Office" });
            Assert.False(parsed.HasFieldNames);
        }
    }
}
