/*
 * Runs Inifiles' reading, writing and copying against real files in a temporary folder. xUnit
 * makes a new instance for each test, so each test gets its own folder, which is deleted with its
 * contents in Dispose. Ini writes the lines, and both Ini and Win hand back the path with
 * backslashes. Text reads a file raw, to check comments that GetKeyValue cannot see.
 */
using System;
using System.IO;
using Xunit;

namespace BackupAndRestoreDb.Tests
{
    // Inifiles against real ini files in a temp folder, through the native stand-in for kernel32's
    // ini functions (stubs/kernel32, mapped by alviTia.exe.config). Paths are passed with
    // backslashes, as the program does.
    public class InifilesTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each folder name is unique.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "alviTiaIni" + Guid.NewGuid().ToString("N"));

        public InifilesTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // Writes an ini file from its lines and returns its path, with backslashes.
        string Ini(string name, params string[] lines)
        {
            // Lines are joined with "\n" and a final newline is added, so the last line is also
            // terminated.
            File.WriteAllText(Path.Combine(dir, name), string.Join("\n", lines) + "\n");
            return Win(name);
        }

        string Win(string name)
        {
            // Every forward slash becomes a backslash; a path that already uses backslashes is
            // left as it is.
            return Path.Combine(dir, name).Replace('/', '\\');
        }

        string Text(string name)
        {
            return File.ReadAllText(Path.Combine(dir, name));
        }

        [Fact]
        public void GetKeyValue_ReturnsThePresentKeysValueTrimmed()
        {
            // The comment line is skipped and spaces around key and value are trimmed. Only the
            // first '=' splits, so "Path=C:\x=y" gives "C:\x=y".
            string ini = Ini("a.ini", "; settings", "[General]", "  Name =  Alpha Beta  ", "Path=C:\\x=y");

            Assert.Equal("Alpha Beta", Inifiles.GetKeyValue("General", "Name", ini));
            Assert.Equal("C:\\x=y", Inifiles.GetKeyValue("General", "Path", ini));
        }

        [Theory]
        [InlineData("general", "NAME")]
        [InlineData("GENERAL", "name")]
        public void GetKeyValue_MatchesSectionAndKeyWithoutCase(string section, string key)
        {
            string ini = Ini("a.ini", "[General]", "Name=Alpha");

            Assert.Equal("Alpha", Inifiles.GetKeyValue(section, key, ini));
        }

        [Theory]
        [InlineData("General", "Missing", "a.ini")]
        [InlineData("Missing", "Name", "a.ini")]
        [InlineData("General", "Name", "none.ini")]
        public void GetKeyValue_GivesEmpty_WhenKeySectionOrFileIsMissing(string section, string key, string file)
        {
            // Other also holds a key named Missing, so the first case shows that the lookup stays
            // within the named section.
            Ini("a.ini", "[General]", "Name=Alpha", "[Other]", "Missing=x");

            Assert.Equal("", Inifiles.GetKeyValue(section, key, Win(file)));
        }

        [Fact]
        public void WritePrivateProfileStr_SetsOrAddsKeys_KeepingComments()
        {
            string ini = Ini("a.ini", "; keep me", "[General]", "Name=Alpha", "; and me", "[Other]", "A=1");

            // "general" and "NAME" match the existing entry without regard to case, so Name is
            // changed rather than added again.
            Assert.True(Inifiles.WritePrivateProfileStr("general", "NAME", "Beta", ini));
            Assert.True(Inifiles.WritePrivateProfileStr("General", "Added", "new", ini));
            Assert.True(Inifiles.WritePrivateProfileStr("Third", "K", "v", ini));

            Assert.Equal("Beta", Inifiles.GetKeyValue("General", "Name", ini));
            Assert.Equal("new", Inifiles.GetKeyValue("General", "Added", ini));
            Assert.Equal("v", Inifiles.GetKeyValue("Third", "K", ini));
            Assert.Equal("1", Inifiles.GetKeyValue("Other", "A", ini));
            Assert.Contains("; keep me", Text("a.ini"));
            Assert.Contains("; and me", Text("a.ini"));
        }

        [Fact]
        public void WritePrivateProfileStr_CreatesAMissingFile()
        {
            Assert.True(Inifiles.WritePrivateProfileStr("S", "K", "v", Win("new.ini")));

            Assert.Equal("v", Inifiles.GetKeyValue("S", "K", Win("new.ini")));
        }

        [Fact]
        public void CopyKey_CopiesThePresentKey_AndLeavesTheDestinationAloneForAMissingOne()
        {
            string src = Ini("src.ini", "[Sec]", "A=1");
            string dest = Ini("dest.ini", "[Sec]", "B=2");

            // The missing key must leave dest untouched. The last call copies into a file that
            // does not exist yet, using key and section names in a different case.
            Inifiles.CopyKey(src, dest, "A", "Sec");
            Inifiles.CopyKey(src, dest, "Missing", "Sec");
            Inifiles.CopyKey(src, Win("created.ini"), "a", "SEC");

            Assert.Equal("1", Inifiles.GetKeyValue("Sec", "A", dest));
            Assert.Equal("2", Inifiles.GetKeyValue("Sec", "B", dest));
            Assert.DoesNotContain("Missing", Text("dest.ini"));
            Assert.Equal("1", Inifiles.GetKeyValue("Sec", "A", Win("created.ini")));
        }

        [Fact]
        public void CopySection_WithCopySect_ReplacesTheDestinationSection()
        {
            // Pad makes the section longer than 2000 bytes, so reading B proves the whole section
            // is copied and not just its first part.
            string src = Ini("src.ini", "[Sec]", "A=1", "Pad=" + new string('p', 2000), "B=x=y");  // B lies past a 2000-byte read
            string dest = Ini("dest.ini", "[Sec]", "A=old", "OnlyDest=3", "[Other]", "O=o");

            // With copySect true the destination section is replaced, so OnlyDest disappears,
            // while the Other section stays as it was.
            Assert.True(Inifiles.CopySection(src, dest, "Sec", true));

            Assert.Equal("1", Inifiles.GetKeyValue("Sec", "A", dest));
            Assert.Equal("x=y", Inifiles.GetKeyValue("Sec", "B", dest));
            Assert.Equal("", Inifiles.GetKeyValue("Sec", "OnlyDest", dest));
            Assert.Equal("o", Inifiles.GetKeyValue("Other", "O", dest));
        }

        [Fact]
        public void CopySection_WithoutCopySect_MergesIntoTheDestinationSection()
        {
            string src = Ini("src.ini", "[Sec]", "A=1", "B=x=y");
            string dest = Ini("dest.ini", "[Sec]", "A=old", "OnlyDest=3");

            // With copySect false the source keys overwrite or add to the destination, and
            // OnlyDest survives.
            Assert.True(Inifiles.CopySection(src, dest, "Sec", false));

            Assert.Equal("1", Inifiles.GetKeyValue("Sec", "A", dest));
            Assert.Equal("x=y", Inifiles.GetKeyValue("Sec", "B", dest));
            Assert.Equal("3", Inifiles.GetKeyValue("Sec", "OnlyDest", dest));
        }

        [Fact]
        public void GetSectionsList_ListsLowercasedNamesInFileOrder()
        {
            // The bracketed name on the comment line is not listed. "OTHER" comes back as "other".
            string ini = Ini("a.ini", "; [Comment]", "[General]", "A=1", "[OTHER]", "[third]");

            Assert.Equal(new[] { "general", "other", "third" }, Inifiles.GetSectionsList(ini));
            // A file that does not exist gives an empty list.
            Assert.Empty(Inifiles.GetSectionsList(Win("none.ini")));
        }
    }
}
