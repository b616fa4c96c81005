/*
 * Keeps settings objects in named scopes, starting with a "global" scope. Each object is stored as
 * a ".jdso" text file under a per-user or per-machine folder built from the entry assembly's
 * company and title. Registering a scope scans its folders and records each .jdso file as unknown,
 * because no type to read it with is known yet. Registering a type, either directly or by adding
 * an object of that type, then loads the unknown files whose first line names that type. Added
 * objects are saved on property change when automatic, on request, or by OnExit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;
using Solsarel.Core;

namespace Solsarel.Cnc.Core.Settings
{
    public class SettingsManager : ISettingsManager
    {
        private readonly IObjectSerializer serializer_;
        /// <summary>
        /// Maps a scope name to its scope; a duplicate name throws from Dictionary.Add in
        /// RegisterSettingsScope.
        /// </summary>
        private readonly Dictionary<string, SettingsScope> scopes_ = new Dictionary<string, SettingsScope>();
        /// <summary>
        /// The scan compares extensions case-sensitively, so only files ending in exactly this
        /// extension are picked up; saving appends the same extension.
        /// </summary>
        private const string FILE_EXTENSION = ".jdso";
        private const string GLOBAL_SCOPE_NAME = "global";

        /// <summary>
        /// Gets the current setting root path.
        /// </summary>
        public string PerUserRootPath { get; private set; }

        /// <summary>
        /// Gets the current setting root path.
        /// </summary>
        public string PerMachineRootPath { get; private set; }

        public SettingsManager(IObjectSerializer serializer)
        {
            serializer_ = serializer ?? throw new ArgumentNullException(nameof(serializer));
            PerUserRootPath = BuildPerUserRootPath();
            PerMachineRootPath = BuildPerMachineRootPath();
            // Both roots have to be set before this call, because registering a scope scans them.
            RegisterSettingsScope(GLOBAL_SCOPE_NAME);
        }

        public static string BuildPerUserRootPath()
        {
            return BuildApplicationRootPath(Environment.SpecialFolder.LocalApplicationData);
        }

        public static string BuildPerMachineRootPath()
        {
            return BuildApplicationRootPath(Environment.SpecialFolder.ApplicationData);
        }

        private static string BuildApplicationRootPath(Environment.SpecialFolder rootFolder)
        {
            var assembly = System.Reflection.Assembly.GetEntryAssembly();
            var aInfo = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute), false);
            var company = aInfo.Company;
            var aTitle = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyTitleAttribute), false);
            var title = aTitle.Title;
            // The result always ends in "/", so scope names can be appended directly; for example,
            // a folder C:\Data with company A and title T gives C:/Data/A/T/.
            return string.Format("{0}/{1}/{2}/", Environment.GetFolderPath(rootFolder), company, title).Replace('\\', '/');
        }

        public void RegisterSettingsObjectType(Type t, string scopeName = null)
        {
            if (string.IsNullOrEmpty(scopeName))
            {
                scopeName = GLOBAL_SCOPE_NAME;
            }

            // A null or empty name means global, and an unregistered scope name throws
            // KeyNotFoundException from the indexer.
            RegisterSettingsObjectType(scopes_[scopeName], t);
        }

        /// <summary>
        /// Records every .jdso file under root as unknown, tagged with a category. The category is
        /// the folder path relative to the scope root, joined with "/": a file in root/mill/end
        /// gets "mill/end", while files directly in root get the category passed in. A missing root
        /// adds nothing.
        /// </summary>
        private void SearchForSettingsFiles(SettingsScope scope, string root, string category, SettingsType settingsType, bool recurse = false)
        {
            var di = new DirectoryInfo(root);
            if (!di.Exists)
            {
                return;
            }

            var files = di.EnumerateFiles();
            foreach (var f in files)
            {
                if (f.Extension == FILE_EXTENSION)
                {
                    scope.UnknownFiles.Add(new UnknownSettingFile { Filepath = f.FullName, Category = category, SettingType = settingsType });
                }
            }

            if (recurse)
            {
                var subDirs = di.EnumerateDirectories();
                foreach (var dir in subDirs)
                {
                    string newCategory = dir.Name;
                    if (!string.IsNullOrEmpty(category))
                    {
                        newCategory = newCategory.Insert(0, category + "/");
                    }

                    SearchForSettingsFiles(scope, dir.FullName, newCategory, settingsType, recurse);
                }
            }
        }

        private void RegisterSettingsObjectType(SettingsScope scope, Type t)
        {
            // Because the type is added before the scan, the nested call made by
            // AddSettingsObjectInternal returns at once for the same type.
            if (!scope.RegisteredTypes.Contains(t))
            {
                // Make sure that if a class is added after some files have already been parsed, then those files can be parsed.
                scope.RegisteredTypes.Add(t);
                // A copy is walked because files that load are removed from UnknownFiles inside
                // the loop.
                var unknowns = new UnknownSettingFile[scope.UnknownFiles.Count];
                scope.UnknownFiles.CopyTo(unknowns);
                foreach (var unk in unknowns)
                {
                    SettingsObject so = null;
                    if (File.Exists(unk.Filepath))
                    {
                        FileStream fs = null;
                        StreamReader sr = null;
                        try
                        {
                            fs = File.Open(unk.Filepath, FileMode.Open, FileAccess.Read);
                            sr = new StreamReader(fs);
                            // The first line holds the full type name written by SaveSettingAs; a
                            // file that names another type stays unknown.
                            var assemblyName = sr.ReadLine();
                            if (assemblyName != t.FullName)
                            {
                                // The finally block still runs on continue, so both streams are
                                // disposed.
                                continue;
                            }

                            // The rest of the file is the JSON body; a result that is not a
                            // SettingsObject leaves the file unknown.
                            so = serializer_.Deserialize(sr.ReadToEnd(), t) as SettingsObject;
                            if (so != null)
                            {
                                AddSettingsObjectInternal(scope, so);
                                scope.UnknownFiles.Remove(unk);
                            }
                        }
                        catch
                        {
                            // A read or parse failure leaves the file in the unknown list, where
                            // the registration of another type will try it again.
                            so = null;
                        }
                        finally
                        {
                            fs?.Dispose();
                            if (sr != null)
                            {
                                sr.Dispose();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the scope, then records the settings files already on disk for it.
        /// </summary>
        public void RegisterSettingsScope(string name)
        {
            var scope = new SettingsScope(name);
            scopes_.Add(name, scope);

            // Shouldn't recurse on global scope to find unknowns
            // but should for others
            bool recurse = false;
            string userRoot = PerUserRootPath;
            string machineRoot = PerMachineRootPath;
            if (name != GLOBAL_SCOPE_NAME)
            {
                // Non-global scopes look in a subfolder named after the scope and take their
                // categories from deeper folders, which matches the paths that GetSettingsFilepath
                // builds.
                userRoot = userRoot + "/" + scope.Name + "/";
                machineRoot = machineRoot + "/" + scope.Name + "/";
                recurse = true;
            }

            SearchForSettingsFiles(scope, userRoot, string.Empty, SettingsType.PerUser, recurse);
            SearchForSettingsFiles(scope, machineRoot, string.Empty, SettingsType.PerMachine, recurse);
        }

        /// <summary>
        /// Returns false only for an unknown scope; a name already taken in the scope still returns
        /// true but adds and saves nothing.
        /// </summary>
        public bool AddSettingsObject(SettingsObject so, string scopeName = null)
        {
            if (string.IsNullOrEmpty(scopeName))
            {
                scopeName = GLOBAL_SCOPE_NAME;
            }

            if (!scopes_.ContainsKey(scopeName))
            {
                return false;
            }

            var scope = scopes_[scopeName];
            var added = AddSettingsObjectInternal(scope, so);
            // A newly added automatic object is written at once, so its file exists before any
            // property changes.
            if (added && so.PersistanceType == SettingPersistanceType.Automatic)
            {
                SaveSetting(so);
            }

            return true;
        }

        /// <summary>
        /// Unlike AddSettingsObject, an unknown scope name falls back to global instead of failing.
        /// Removal is by name, and the handlers are detached from the stored object, which may be a
        /// different instance with the same name.
        /// </summary>
        public void RemoveSettingsObject(SettingsObject so, string scopeName = null)
        {
            if (string.IsNullOrEmpty(scopeName) || !scopes_.ContainsKey(scopeName))
            {
                scopeName = GLOBAL_SCOPE_NAME;
            }

            var scope = scopes_[scopeName];
            if (scope.Objects.ContainsKey(so.Name))
            {
                var s = scope.Objects[so.Name];
                s.PropertyChanged -= So_PropertyChanged;
                s.SaveRequested -= So_SaveRequested;
                scope.Objects.Remove(so.Name);
            }
        }

        /// <summary>
        /// Matches the exact runtime type, not subclasses. Without a scope name it returns the
        /// first match found while enumerating all scopes; an unknown scope name returns null.
        /// </summary>
        public SettingsObject GetSettingsObject(Type t, string scopeName = null)
        {
            if (string.IsNullOrEmpty(scopeName))
            {
                //
                // Search all scopes
                //
                foreach (var kvp in scopes_)
                {
                    var so = GetSettingsObjectFromScope(t, kvp.Value);
                    if (so != null)
                    {
                        return so;
                    }
                }
            }
            else
            {
                if (!scopes_.ContainsKey(scopeName))
                {
                    return null;
                }

                var scope = scopes_[scopeName];
                return GetSettingsObjectFromScope(t, scope);
            }

            return null;
        }

        private SettingsObject GetSettingsObjectFromScope(Type t, SettingsScope scope)
        {
            foreach (var kvp in scope.Objects)
            {
                if (kvp.Value.GetType() == t)
                {
                    return kvp.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Saves only the objects set to OnExit; automatic objects are saved as they change.
        /// </summary>
        public void OnExit()
        {
            // Snapshots are iterated so that the scope and object collections can change during
            // saving without breaking enumeration.
            var scopesArray = new KeyValuePair<string, SettingsScope>[scopes_.Count];
            ((ICollection<KeyValuePair<string, SettingsScope>>)scopes_).CopyTo(scopesArray, 0);
            foreach (var scope in scopesArray)
            {
                var soArray = new KeyValuePair<string, SettingsObject>[scope.Value.Objects.Count];
                ((ICollection<KeyValuePair<string, SettingsObject>>)scope.Value.Objects).CopyTo(soArray, 0);
                foreach (var so in soArray)
                {
                    if (so.Value.PersistanceType == SettingPersistanceType.OnExit)
                    {
                        SaveSetting(so.Value);
                    }
                }
            }
        }

        /// <summary>
        /// When the name is already taken, this returns false and changes nothing. Registering the
        /// type first can load matching unknown files into the scope. Setting Scope is what lets
        /// SaveSetting build a path for the object later.
        /// </summary>
        private bool AddSettingsObjectInternal(SettingsScope scope, SettingsObject so)
        {
            if (scope.Objects.ContainsKey(so.Name))
            {
                return false;
            }

            RegisterSettingsObjectType(scope, so.GetType());
            scope.Objects.Add(so.Name, so);
            so.Scope = scope;
            so.PropertyChanged += So_PropertyChanged;
            so.SaveRequested += So_SaveRequested;

            return true;
        }

        /// <summary>
        /// Saves whatever the persistence type is, so an object can force a write even when it is
        /// set to Manual or OnExit.
        /// </summary>
        private void So_SaveRequested(object sender, EventArgs e)
        {
            var so = sender as SettingsObject;
            SaveSetting(so);
        }

        /// <summary>
        /// Any property change on an automatic object causes a full save; SaveSettingAs skips the
        /// write when the file text would not change.
        /// </summary>
        private void So_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var so = sender as SettingsObject;
            if (so.PersistanceType == SettingPersistanceType.Automatic)
            {
                SaveSetting(so);
            }
        }

        /// <summary>
        /// Appends the scope and category folders only for a non-global scope. A per-user object
        /// named tools in scope cnc with category mill/end maps to &lt;user
        /// root&gt;cnc/mill/end/tools.jdso; in the global scope the category is dropped and the
        /// path is &lt;user root&gt;tools.jdso.
        /// </summary>
        private string GetSettingsFilepath(string scope, string name, string category, SettingsType type)
        {
            var sb = new StringBuilder();
            sb.Append(type == SettingsType.PerMachine ? PerMachineRootPath : PerUserRootPath);
            // The global scope is recognised regardless of case and whitespace, so "Global " also
            // counts as global.
            if (!scope.CompareLowerNoWhitespace(GLOBAL_SCOPE_NAME))
            {
                sb.Append(scope);
                sb.Append("/");
            }

            if (!string.IsNullOrEmpty(category) && !scope.CompareLowerNoWhitespace(GLOBAL_SCOPE_NAME))
            {
                sb.Append(category);
                sb.Append("/");
            }

            sb.Append(name);
            sb.Append(FILE_EXTENSION);
            return sb.ToString().NormalizeFileSlashes();
        }

        /// <summary>
        /// Throws when the object is null or has never been added, since without a scope there is
        /// no path to write to.
        /// </summary>
        public bool SaveSetting(SettingsObject so)
        {
            if (so?.Scope == null)
            {
                throw new ArgumentNullException(nameof(so));
            }

            var filepath = GetSettingsFilepath(so.Scope.Name, so.Name, so.Category, so.Type);
            return SaveSettingAs(so, filepath);
        }

        /// <summary>
        /// Returns false when the name is empty or any step throws. Otherwise it writes the
        /// type-name line and then the serialized JSON, which is the layout that
        /// RegisterSettingsObjectType reads back.
        /// </summary>
        public bool SaveSettingAs(SettingsObject so, string filepath)
        {
            bool ret = true;
            if (string.IsNullOrEmpty(so.Name))
            {
                return false;
            }

            // Locking on the object keeps concurrent saves of the same object from interleaving.
            lock (so)
            {
                try
                {
                    var sb = new StringBuilder();
                    sb.AppendLine(so.GetType().FullName);
                    sb.Append(serializer_.SerializeObject(so));
                    var str = sb.ToString();
                    var fi = new FileInfo(filepath);
                    if (!Directory.Exists(fi.DirectoryName))
                    {
                        Directory.CreateDirectory(fi.DirectoryName);
                    }

                    // Comparing with the current file text avoids rewriting a file whose content
                    // would stay the same.
                    bool contentSame = false;
                    if (fi.Exists)
                    {
                        var prevStr = File.ReadAllText(fi.FullName);
                        contentSame = string.Equals(str, prevStr);
                    }

                    if (!contentSame)
                    {
                        if (str.Length > 0)
                        {
                            File.WriteAllText(fi.FullName, str);
                        }
                        else
                        {
                            if (fi.Exists)
                            {
                                File.Delete(fi.FullName);
                            }
                        }
                    }
                }
                catch
                {
                    ret = false;
                }
            }

            return ret;
        }
    }
}
