/*
 * Keeps each project as an indented JSON file under a projects folder, named after its sanitized
 * name. Favorite names are kept in a separate JSON list beside that folder. Every public method
 * that touches files takes one shared lock, and the methods call each other while holding it,
 * which works because C# locks are reentrant on the same thread. The favorite flag stored in a
 * project file is never relied on: loads and listings overwrite it from the favorites list, and
 * saves copy the list's current answer into the file. Rename and delete update the favorites list
 * along with the files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace blockly_net_webview2
{
    /// <summary>
    /// One project as stored on disk. Json is an alias of Xml, so both keys read into the same
    /// value, and serializing writes the workspace text twice.
    /// </summary>
    public class ProjectItem
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;
        
        [JsonPropertyName("xml")]
        public string Xml { get; set; } = string.Empty;

        [JsonPropertyName("json")]
        public string Json { get => Xml; set => Xml = value; }

        [JsonPropertyName("python")]
        public string Python { get; set; } = string.Empty;

        [JsonPropertyName("description")]
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Both initializers use local time, so a file that lacks created_at or updated_at gets the
        /// moment it was loaded.
        /// </summary>
        [JsonPropertyName("created_at")]
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        [JsonPropertyName("updated_at")]
        public DateTime UpdatedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// Written to the file, but LoadProject and GetLocalProjects replace it with the value from
        /// the favorites list.
        /// </summary>
        [JsonPropertyName("is_favorite")]
        public bool IsFavorite { get; set; }
    }

    public class ProjectStorageManager
    {
        private readonly string _baseDir;
        private readonly string _projectsDir;
        private readonly string _favoritesFile;
        /// <summary>
        /// Set by the most recent GetFavoriteProjects call when reading or parsing failed.
        /// SaveFavorites checks it so that no write follows a failed read.
        /// </summary>
        private bool _favoritesUnreadable;
        /// <summary>
        /// One lock guards all file access. Nested calls made from a locked method re-enter it on
        /// the same thread instead of blocking.
        /// </summary>
        private readonly object _lock = new object();

        public ProjectStorageManager(string? baseDir = null)
        {
            // Default to the directory the executable is run from
            _baseDir = string.IsNullOrWhiteSpace(baseDir) ? AppDomain.CurrentDomain.BaseDirectory : baseDir;
            // The favorites file sits in the base folder, not inside projects, so the *.json
            // listing never picks it up as a project.
            _projectsDir = Path.Combine(_baseDir, "projects");
            _favoritesFile = Path.Combine(_baseDir, "favorite_projects.json");

            // Initialize directories
            if (!Directory.Exists(_projectsDir))
            {
                Directory.CreateDirectory(_projectsDir);
            }
        }

        public string ProjectsDirectory => _projectsDir;

        /// <summary>
        /// Creates or overwrites the project file for name. Returns false for a blank name or any
        /// exception. Names that differ only in invalid characters, for example a:b and a?b, both
        /// map to a_b.json and overwrite each other.
        /// </summary>
        public bool SaveProject(string name, string xml, string python, string description = "")
        {
            if (string.IsNullOrWhiteSpace(name)) return false;

            lock (_lock)
            {
                try
                {
                    string safeName = SanitizeFileName(name);
                    string filePath = Path.Combine(_projectsDir, safeName + ".json");

                    ProjectItem item;
                    // An existing file keeps its CreatedAt, and it keeps its description when the
                    // new description is empty.
                    if (File.Exists(filePath))
                    {
                        // Load existing project to preserve metadata
                        item = LoadProject(name) ?? new ProjectItem();
                        item.Name = name;
                        item.Xml = xml;
                        item.Python = python;
                        if (!string.IsNullOrEmpty(description))
                        {
                            item.Description = description;
                        }
                        item.UpdatedAt = DateTime.Now;
                    }
                    else
                    {
                        item = new ProjectItem
                        {
                            Name = name,
                            Xml = xml,
                            Python = python,
                            Description = description,
                            CreatedAt = DateTime.Now,
                            UpdatedAt = DateTime.Now
                        };
                    }

                    // Preserve favorite status
                    item.IsFavorite = this.IsFavorite(name);

                    string json = JsonSerializer.Serialize(item, _jsonOptions);
                    File.WriteAllText(filePath, json);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns null for a blank name, a missing file, a read or parse error, or a JSON null.
        /// The returned Name is the one stored in the file, which can differ from the requested
        /// name, for example a request for a?b that loads a_b.json.
        /// </summary>
        public ProjectItem? LoadProject(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;

            lock (_lock)
            {
                try
                {
                    string safeName = SanitizeFileName(name);
                    string filePath = Path.Combine(_projectsDir, safeName + ".json");

                    if (!File.Exists(filePath)) return null;

                    string json = File.ReadAllText(filePath);
                    var item = JsonSerializer.Deserialize<ProjectItem>(json, _jsonOptions);
                    if (item != null)
                    {
                        // The favorite lookup uses the name stored in the file, not the requested
                        // one.
                        item.IsFavorite = this.IsFavorite(item.Name);
                    }
                    return item;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Reads every *.json file in the projects folder and skips any file that fails to read or
        /// parse. An error listing the folder yields an empty list.
        /// </summary>
        public List<ProjectItem> GetLocalProjects()
        {
            var list = new List<ProjectItem>();
            lock (_lock)
            {
                try
                {
                    if (!Directory.Exists(_projectsDir)) return list;

                    string[] files = Directory.GetFiles(_projectsDir, "*.json");
                    // Favorites are read once for the whole listing, not once per file.
                    var favorites = GetFavoriteProjects();

                    foreach (var filePath in files)
                    {
                        try
                        {
                            string json = File.ReadAllText(filePath);
                            var item = JsonSerializer.Deserialize<ProjectItem>(json, _jsonOptions);
                            if (item != null)
                            {
                                // Ensure name matches file name if missing in JSON
                                if (string.IsNullOrEmpty(item.Name))
                                {
                                    // Falls back to the file name without extension, which is the
                                    // sanitized form, for example a_b for a_b.json.
                                    item.Name = Path.GetFileNameWithoutExtension(filePath);
                                }
                                item.IsFavorite = favorites.Contains(item.Name);
                                list.Add(item);
                            }
                        }
                        catch
                        {
                            // Skip corrupted files
                        }
                    }

                    // Sort favorites first, then by updated date
                    list.Sort((a, b) =>
                    {
                        // Favorites sort first because true compares greater than false and the
                        // operands are swapped. Within each group, the newest UpdatedAt comes
                        // first.
                        if (a.IsFavorite != b.IsFavorite)
                        {
                            return b.IsFavorite.CompareTo(a.IsFavorite);
                        }
                        return b.UpdatedAt.CompareTo(a.UpdatedAt);
                    });
                }
                catch (Exception)
                {
                    // Ignore directory access errors
                }
            }
            return list;
        }

        /// <summary>
        /// Returns true with no work for identical names. Returns false for a blank name, a missing
        /// source, a target file that already exists, or any exception.
        /// </summary>
        public bool RenameProject(string oldName, string newName)
        {
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName)) return false;
            if (oldName == newName) return true;
            // A case-only change names the same file where file names ignore case, so that file is
            // moved to the new name instead of being refused as an existing target.
            bool caseOnly = oldName.Equals(newName, StringComparison.OrdinalIgnoreCase);

            lock (_lock)
            {
                try
                {
                    string oldPath = Path.Combine(_projectsDir, SanitizeFileName(oldName) + ".json");
                    string newPath = Path.Combine(_projectsDir, SanitizeFileName(newName) + ".json");

                    if (!File.Exists(oldPath) || (File.Exists(newPath) && !caseOnly)) return false;

                    // Load old, update name, save to new, delete old
                    var item = LoadProject(oldName);
                    if (item == null) return false;

                    item.Name = newName;
                    item.UpdatedAt = DateTime.Now;
                    // The favorite entry follows the new name, and a project that was not a
                    // favorite stays off the list.
                    bool wasFav = IsFavorite(oldName);
                    if (wasFav)
                    {
                        RemoveFavorite(oldName);
                        AddFavorite(newName);
                    }
                    item.IsFavorite = wasFav;

                    string json = JsonSerializer.Serialize(item, _jsonOptions);
                    // On a case-insensitive file system, Move gives the file its new spelling and
                    // WriteAllText then overwrites it in place. No delete follows, because oldPath
                    // would name that same renamed file.
                    if (caseOnly) File.Move(oldPath, newPath);
                    File.WriteAllText(newPath, json);
                    if (!caseOnly) File.Delete(oldPath);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Deletes the file and then removes its favorite entry. A missing file returns false and
        /// leaves the favorites list unchanged.
        /// </summary>
        public bool DeleteProject(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;

            lock (_lock)
            {
                try
                {
                    string safeName = SanitizeFileName(name);
                    string filePath = Path.Combine(_projectsDir, safeName + ".json");

                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                        RemoveFavorite(name);
                        return true;
                    }
                    return false;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Copies workspace, Python and description into a new file. The creation date is set
        /// fresh, and the favorite flag depends on whether targetName is already listed. The
        /// existence check and the save run under one lock, so no other call can create the target
        /// in between.
        /// </summary>
        public bool DuplicateProject(string sourceName, string targetName)
        {
            if (string.IsNullOrWhiteSpace(sourceName) || string.IsNullOrWhiteSpace(targetName)) return false;

            lock (_lock)
            {
                var source = LoadProject(sourceName);
                if (source == null) return false;

                string targetPath = Path.Combine(_projectsDir, SanitizeFileName(targetName) + ".json");
                if (File.Exists(targetPath)) return false;

                return SaveProject(targetName, source.Xml, source.Python, source.Description);
            }
        }

        /// <summary>
        /// Builds a new set on every call, so callers may change it freely. Lookups compare names
        /// case-sensitively. A missing file or a JSON null gives an empty set and clears the
        /// unreadable flag, while a read or parse error gives an empty set and sets it.
        /// </summary>
        public HashSet<string> GetFavoriteProjects()
        {
            lock (_lock)
            {
                try
                {
                    _favoritesUnreadable = false;
                    if (File.Exists(_favoritesFile))
                    {
                        string json = File.ReadAllText(_favoritesFile);
                        var list = JsonSerializer.Deserialize<List<string>>(json);
                        if (list != null) return new HashSet<string>(list);
                    }
                }
                catch { _favoritesUnreadable = true; }
                return new HashSet<string>();
            }
        }

        /// <summary>
        /// Reads the favorites file again on every call.
        /// </summary>
        public bool IsFavorite(string name) => GetFavoriteProjects().Contains(name);

        /// <summary>
        /// Flips membership and returns the new state. For example, a name not in the list is added
        /// and true is returned. It does not check that a project with that name exists.
        /// </summary>
        public bool ToggleFavorite(string name)
        {
            lock (_lock)
            {
                var favs = GetFavoriteProjects();
                bool nowFav;
                if (favs.Contains(name))
                {
                    favs.Remove(name);
                    nowFav = false;
                }
                else
                {
                    favs.Add(name);
                    nowFav = true;
                }
                SaveFavorites(favs);
                return nowFav;
            }
        }

        /// <summary>
        /// Called only from methods that already hold the lock, and GetFavoriteProjects locks again
        /// anyway.
        /// </summary>
        private void AddFavorite(string name)
        {
            var favs = GetFavoriteProjects();
            favs.Add(name);
            SaveFavorites(favs);
        }

        private void RemoveFavorite(string name)
        {
            var favs = GetFavoriteProjects();
            // The file is rewritten only when the name was actually present.
            if (favs.Remove(name))
            {
                SaveFavorites(favs);
            }
        }

        /// <summary>
        /// Write failures are ignored, so ToggleFavorite can report a state that was never saved.
        /// Nothing is written after a failed read, so an unreadable file is not replaced by a set
        /// that lacks its entries.
        /// </summary>
        private void SaveFavorites(HashSet<string> favorites)
        {
            if (_favoritesUnreadable) return;
            try
            {
                // The list is written as a plain JSON array of names, the same shape
                // GetFavoriteProjects reads back.
                string json = JsonSerializer.Serialize(favorites.ToList(), _jsonOptions);
                File.WriteAllText(_favoritesFile, json);
            }
            catch { }
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with an underscore and keeps all
        /// others, including dots, so a/b becomes a_b.
        /// </summary>
        private static string SanitizeFileName(string fileName)
        {
            var invalids = Path.GetInvalidFileNameChars();
            return string.Concat(fileName.Select(c => invalids.Contains(c) ? '_' : c));
        }

        /// <summary>
        /// Shared settings: indented output, non-ASCII text written without escaping, and
        /// case-insensitive property matching on read.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            PropertyNameCaseInsensitive = true
        };
    }
}
