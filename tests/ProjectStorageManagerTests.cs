/*
 * Tests a file-backed project store in a throwaway directory. xUnit builds a new instance for each
 * test, so the constructor opens the store over a fresh, uniquely named temp folder, and Dispose
 * deletes that folder recursively. One test walks a project through save, favourite, rename,
 * duplicate and delete. The other writes raw files into the store's folder to check how listing
 * handles a legacy file and a malformed one.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace blockly_net_webview2.Tests
{
    public class ProjectStorageManagerTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "projects_" + Guid.NewGuid().ToString("N"));
        private readonly ProjectStorageManager _storage;

        public ProjectStorageManagerTests() => _storage = new ProjectStorageManager(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void RenameAndDuplicateRefuseATakenNameAndFavouritesFollowTheProject()
        {
            _storage.SaveProject("one", "<x/>", "print(1)");
            _storage.SaveProject("two", "", "print(2)");
            Assert.True(_storage.ToggleFavorite("one"));

            // Both target names are already taken and the last source does not exist, so all three
            // calls must fail without changing anything.
            Assert.False(_storage.RenameProject("one", "two"));
            Assert.False(_storage.DuplicateProject("one", "two"));
            Assert.False(_storage.RenameProject("missing", "three"));

            Assert.True(_storage.RenameProject("one", "first"));
            Assert.True(_storage.IsFavorite("first"));
            Assert.False(_storage.IsFavorite("one"));
            Assert.Null(_storage.LoadProject("one"));

            Assert.True(_storage.DuplicateProject("first", "copy"));
            Assert.False(_storage.IsFavorite("copy"));
            Assert.Equal("<x/>", _storage.LoadProject("copy")!.Xml);
            // Alphabetically "copy" comes before "first", so this expects the favourite to be
            // listed first.
            Assert.Equal("first", _storage.GetLocalProjects().First().Name);

            Assert.True(_storage.DeleteProject("first"));
            Assert.False(_storage.IsFavorite("first"));
            Assert.False(_storage.DeleteProject("first"));
        }

        [Fact]
        public void AFileWithTheWorkspaceUnderJsonAndNoNameLoadsUnderItsFileName()
        {
            File.WriteAllText(Path.Combine(_storage.ProjectsDirectory, "legacy.json"), "{\"json\":\"{}\",\"python\":\"print(0)\"}");
            // This file cannot be parsed, so listing must skip it rather than throw, which leaves
            // Single with only the legacy project.
            File.WriteAllText(Path.Combine(_storage.ProjectsDirectory, "broken.json"), "{ not json");
            var project = _storage.GetLocalProjects().Single();
            Assert.Equal(("legacy", "{}"), (project.Name, project.Xml));
        }
    }
}
