/*
 * Keeps a JSON workspace and client documents in one folder per profile, sealing each stored blob
 * with DPAPI for the current Windows account. Vault files are read and replaced only while the
 * exclusive lock stream from Gate is held. Save moves the previous workspace into workspace.bak,
 * and ReadCurrent falls back to that file when workspace.bin cannot be unlocked or validated. Each
 * .cldoc file holds a length prefix, a sealed header that names the owning client, and then the
 * sealed content. Every per-client operation checks that owner first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ClosingLantern {
    sealed class DocumentInfo { public string id; public string name; public string addedAt; public string clientId; public long size; }
    sealed class Vault {
        /// <summary>
        /// Strict UTF-8 without a byte-order mark, so GetString throws on invalid bytes instead of
        /// substituting characters.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Byte limits: 8 MiB of workspace JSON, 20 MiB per document and 8 KiB per sealed header;
        /// MaxCount is the number of documents allowed per profile.
        /// </summary>
        const int MiB = 1048576, MaxState = 8 * MiB, MaxDoc = 20 * MiB, MaxHeader = 8192, MaxCount = 100;
        const long MaxTotal = 250L * MiB;
        readonly string root, folder, profile, current, backup;
        /// <summary>
        /// True when the last ReadCurrent returned workspace.bak because workspace.bin was missing
        /// or unreadable.
        /// </summary>
        internal bool Recovered { get; private set; }
        /// <summary>
        /// Only the demo and local profiles get a subfolder, and the profile is also part of every
        /// DPAPI entropy string. A trailing backslash is trimmed because LocalPath rejects the
        /// empty segment it leaves, so D:\Data\ becomes D:\Data.
        /// </summary>
        internal Vault(string absolutePrivateRoot, string profile) {
            if (profile != "demo" && profile != "local") throw new ArgumentException("Unknown profile.");
            this.profile = profile;
            if (absolutePrivateRoot == null) throw new ArgumentNullException("absolutePrivateRoot");
            root = LocalPath(absolutePrivateRoot.TrimEnd('\\'));
            folder = Path.Combine(root, profile); EnsurePrivateDirectory(folder);
            current = Path.Combine(folder, "workspace.bin"); backup = Path.Combine(folder, "workspace.bak");
        }
        /// <summary>
        /// Rejects a single path segment that is blank, over 255 characters, padded, ends in a dot,
        /// or holds invalid, control or format characters. It also rejects a reserved device name
        /// before the first dot, so con.txt fails while Console.pdf passes.
        /// </summary>
        static void CheckName(string name) {
            if (string.IsNullOrWhiteSpace(name) || name.Length > 255 || name != name.Trim()
                || name.EndsWith(".", StringComparison.Ordinal) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || Regex.IsMatch(name, @"[\p{Cc}\p{Cf}]")
                || Regex.IsMatch(name.Split('.')[0].TrimEnd().ToUpperInvariant(), @"\A(CON|NUL|AUX|PRN|CLOCK\$|CONIN\$|CONOUT\$|COM[0-9¹²³]|LPT[0-9¹²³])\z"))
                throw new ArgumentException("Unsafe file name.");
        }
        /// <summary>
        /// Returns false only for a missing item, and throws when an existing item is a link.
        /// Callers that ignore the result still use it as a link check; other errors, such as
        /// denied access, propagate.
        /// </summary>
        static bool Exists(string path) {
            try {
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked files and folders are not supported.");
                return true;
            } catch (FileNotFoundException) { return false; } catch (DirectoryNotFoundException) { return false; }
        }
        /// <summary>
        /// Accepts only a drive-letter path on a fixed or removable drive. Missing segments are
        /// allowed, but existing ancestors must not be links. The GetFullPath comparison rejects
        /// any path Windows would rewrite. A bare root such as C:\, or a doubled or trailing
        /// backslash, fails because the empty segment fails CheckName.
        /// </summary>
        static string LocalPath(string path) {
            if (string.IsNullOrWhiteSpace(path) || !Regex.IsMatch(path, @"\A[A-Za-z]:\\") || path.IndexOf('/') >= 0) throw new ArgumentException("Choose an absolute local path.");
            string cur = path.Substring(0, 3);
            DriveType kind = new DriveInfo(cur).DriveType;
            if (kind != DriveType.Fixed && kind != DriveType.Removable) throw new ArgumentException("Choose a local disk.");
            foreach (string s in path.Substring(3).Split('\\')) { CheckName(s); cur = Path.Combine(cur, s); Exists(cur); }
            if (!string.Equals(path, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Choose a direct local path.");
            return path;
        }
        /// <summary>
        /// A new folder gets inheritance cut off and one full-control rule for the current user,
        /// which flows to its children. An existing folder keeps its permissions. The recheck also
        /// fails when a plain file occupies the path.
        /// </summary>
        static void EnsurePrivateDirectory(string path) {
            if (!Exists(path)) {
                DirectorySecurity security = new DirectorySecurity();
                security.SetAccessRuleProtection(true, false);
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    security.AddAccessRule(new FileSystemAccessRule(identity.User, FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                Directory.CreateDirectory(path, security);
            }
            if (!Exists(path) || !Directory.Exists(path)) throw new IOException("Missing vault directory.");
        }
        /// <summary>
        /// The returned handle shares nothing, so any other opener, in this process or another,
        /// gets an IOException until the caller disposes it. The folder is revalidated on each
        /// call, so a link created after construction is refused.
        /// </summary>
        FileStream Gate() {
            LocalPath(folder);
            string lockPath = Path.Combine(folder, "vault.lock");
            Exists(lockPath);
            return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        /// <summary>
        /// Import sources and export targets must lie outside the vault root and carry a PDF, PNG
        /// or JPEG extension; their content is checked later.
        /// </summary>
        string UserFile(string path) {
            path = LocalPath(path);
            if (path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Choose a location outside the vault.");
            CheckFormat(Path.GetFileName(path), null);
            return path;
        }
        /// <summary>
        /// Profile and key form the DPAPI entropy, so a blob unlocks only under the same pair; a
        /// header copied to another document id fails to decrypt.
        /// </summary>
        byte[] Encrypt(string key, byte[] plain) {
            return ProtectedData.Protect(plain, Utf8.GetBytes("ClosingLantern/v1/" + profile + "/" + key), DataProtectionScope.CurrentUser);
        }
        /// <summary>
        /// ReadCurrent treats InvalidDataException as a damaged workspace, which allows it to fall
        /// back to the backup.
        /// </summary>
        byte[] Decrypt(string key, byte[] data) {
            try { return ProtectedData.Unprotect(data, Utf8.GetBytes("ClosingLantern/v1/" + profile + "/" + key), DataProtectionScope.CurrentUser); }
            catch (CryptographicException error) { throw new InvalidDataException("This Windows account could not unlock the saved file.", error); }
        }
        static byte[] ReadBounded(string path, int max) {
            using (FileStream stream = File.OpenRead(path))
            using (BinaryReader reader = new BinaryReader(stream)) {
                if (stream.Length < 1 || stream.Length > max) throw new InvalidDataException("Invalid file size.");
                byte[] data = reader.ReadBytes((int)stream.Length);
                if (data.Length != stream.Length) throw new InvalidDataException("Incomplete file.");
                return data;
            }
        }
        /// <summary>
        /// Writes to a randomly named temp file in the target's folder and flushes it to disk
        /// before swapping it in. File.Replace keeps the previous target as old unless old is null;
        /// a missing target is filled by a move instead. Any leftover temp file is deleted.
        /// </summary>
        static void Commit(string target, string old, params byte[][] blocks) {
            string temporary = Path.Combine(Path.GetDirectoryName(target), Guid.NewGuid().ToString("N") + ".tmp");
            using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                try { foreach (byte[] block in blocks) output.Write(block, 0, block.Length); output.Flush(true); }
                catch { output.Dispose(); File.Delete(temporary); throw; }
            try { if (Exists(target)) File.Replace(temporary, target, old); else File.Move(temporary, target); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// The cheap character count runs before the UTF-8 byte count, and both must stay within 8
        /// MiB. The JSON must parse to a top-level object, and serializer errors become
        /// InvalidDataException.
        /// </summary>
        static void Validate(string json) {
            if (string.IsNullOrWhiteSpace(json) || json.Length > MaxState || Utf8.GetByteCount(json) > MaxState) throw new InvalidDataException("Invalid workspace size.");
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = MaxState, RecursionLimit = 64 };
            try { if (!(serializer.DeserializeObject(json) is IDictionary<string, object>)) throw new InvalidDataException("A workspace object is required."); }
            catch (ArgumentException error) { throw new InvalidDataException("Invalid workspace.", error); }
            catch (InvalidOperationException error) { throw new InvalidDataException("Invalid workspace.", error); }
        }
        string ReadState(string file) {
            byte[] bytes = Decrypt("workspace", ReadBounded(file, MaxState + 65536));
            try { string text = Utf8.GetString(bytes); Validate(text); return text; }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }
        /// <summary>
        /// With both files missing it returns null. With the current file damaged and a
        /// valid backup, it returns the backup and sets Recovered. With the current file damaged
        /// and no backup, it rethrows. A missing current file with a backup present also counts as
        /// recovered. Errors other than InvalidDataException never trigger the fallback.
        /// </summary>
        string ReadCurrent() {
            Recovered = false;
            bool backupExists = Exists(backup);
            if (Exists(current)) try { return ReadState(current); } catch (InvalidDataException) { if (!backupExists) throw; }
            if (!backupExists) return null;
            string state = ReadState(backup); Recovered = true; return state;
        }
        internal string Load() { using (Gate()) return ReadCurrent(); }
        internal void Save(string json) {
            Validate(json);
            byte[] plain = Utf8.GetBytes(json), sealedState;
            try { sealedState = Encrypt("workspace", plain); } finally { Array.Clear(plain, 0, plain.Length); }
            using (Gate()) {
                // Normally the old workspace.bin becomes workspace.bak. After a recovery, the
                // damaged current file is overwritten without becoming the backup, so the good
                // backup survives. The first save writes the same sealed bytes to both files. A
                // damaged current file with no backup makes ReadCurrent throw, so nothing is
                // written.
                bool bootstrap = ReadCurrent() == null;
                Commit(current, (Recovered || bootstrap) ? null : backup, sealedState);
                if (bootstrap) Commit(backup, null, sealedState);
                Recovered = false;
            }
        }
        // Each id and document has independently sealed metadata; document
        // content is decrypted only for a bound request.
        static void CheckClient(string id) {
            // Null or anything other than 1 to 80 ASCII letters, digits, underscores or hyphens
            // throws.
            if (id == null || !Regex.IsMatch(id, @"\A[A-Za-z0-9_-]{1,80}\z")) throw new ArgumentException("Invalid client.");
        }
        string DocumentPath(string id) {
            // Ids are 32 lowercase hex digits, the Guid "N" form, so the file name holds no
            // separators and stays directly in the profile folder.
            if (id == null || !Regex.IsMatch(id, @"\A[a-f0-9]{32}\z")) throw new ArgumentException("Invalid document.");
            return Path.Combine(folder, id + ".cldoc");
        }
        static bool Starts(byte[] data, params byte[] prefix) {
            if (data.Length < prefix.Length) return false;
            for (int i = 0; i < prefix.Length; i++) if (data[i] != prefix[i]) return false;
            return true;
        }
        /// <summary>
        /// With data null, only the name and extension are checked; with data, the content must
        /// also begin with that format's signature bytes. Extensions are compared in lower case, so
        /// scan.PDF passes, while .pdf fails because its stem is empty.
        /// </summary>
        static void CheckFormat(string name, byte[] data) {
            CheckName(name);
            if (name.Length > 180 || string.IsNullOrWhiteSpace(Path.GetFileNameWithoutExtension(name)))
                throw new ArgumentException("Choose a shorter document name.");
            string ext = Path.GetExtension(name).ToLowerInvariant();
            if (ext == ".pdf" && (data == null || Starts(data, 0x25,0x50,0x44,0x46,0x2D))) return;
            if (ext == ".png" && (data == null || Starts(data, 0x89,0x50,0x4E,0x47,0x0D,0x0A,0x1A,0x0A))) return;
            if ((ext == ".jpg" || ext == ".jpeg") && (data == null || Starts(data, 0xFF,0xD8,0xFF))) return;
            throw new InvalidDataException("Choose a PDF, PNG or JPEG with a matching file extension.");
        }
        /// <summary>
        /// A nonzero extra counts as one more file of that many bytes. With 100 files, Documents(0)
        /// passes but an import throws. A profile that is already over a limit makes listings fail
        /// as well.
        /// </summary>
        string[] Documents(long extra) {
            string[] files = Directory.GetFiles(folder, "*.cldoc", SearchOption.TopDirectoryOnly);
            if (files.Length + (extra != 0 ? 1 : 0) > MaxCount) throw new IOException("Each profile supports 100 documents.");
            foreach (string file in files) { if (!Exists(file)) throw new IOException("Missing document."); extra += new FileInfo(file).Length; }
            if (extra > MaxTotal) throw new IOException("This profile has reached the 250 MiB document limit.");
            return files;
        }
        internal DocumentInfo Import(string clientId, string userChosenPath) {
            CheckClient(clientId);
            string source = UserFile(userChosenPath), name = Path.GetFileName(source);
            byte[] plain = ReadBounded(source, MaxDoc);
            return ImportBytes(new DocumentInfo { id = Guid.NewGuid().ToString("N"), clientId = clientId, name = name,
                addedAt = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture), size = plain.Length }, plain);
        }
        /// <summary>
        /// The caller's plain array is always zeroed before this returns or throws. Both seals are
        /// made before the lock is taken.
        /// </summary>
        internal DocumentInfo ImportBytes(DocumentInfo info, byte[] plain) {
            string id = info.id, clientId = info.clientId, name = info.name;
            byte[] content;
            try {
                CheckClient(clientId); DocumentPath(id);
                if (info.size != plain.Length || plain.Length < 1 || plain.Length > MaxDoc) throw new InvalidDataException();
                DateTime.ParseExact(info.addedAt, "o", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
                // Binding the content seal to both client and id means only the owner named in the
                // header can unseal it.
                CheckFormat(name, plain); content = Encrypt("document/" + clientId + "/" + id, plain);
            } finally { Array.Clear(plain, 0, plain.Length); }
            byte[] header;
            using (MemoryStream headerStream = new MemoryStream()) using (BinaryWriter writer = new BinaryWriter(headerStream, Utf8)) {
                // Header layout, which ReadDocument reads in the same order: client id, name,
                // timestamp, plain size as Int64, sealed content length as Int32.
                writer.Write(clientId); writer.Write(name); writer.Write(info.addedAt); writer.Write(info.size); writer.Write(content.Length);
                writer.Flush(); header = Encrypt("header/" + id, headerStream.ToArray());
            }
            using (Gate()) {
                Documents(4 + header.Length + content.Length);
                string path = DocumentPath(id);
                if (Exists(path)) throw new IOException("Duplicate document.");
                // The 4-byte header length comes first. Because the target is absent and old is
                // null, Commit moves the temp file into place.
                Commit(path, null, BitConverter.GetBytes(header.Length), header, content);
            }
            return info;
        }
        /// <summary>
        /// Every caller holds Gate. Returns null when the header owner differs from clientId,
        /// unless clientId is null and content is false, which lets Inventory read any owner's
        /// metadata. Because a validated owner is never null, content always needs a matching
        /// owner.
        /// </summary>
        DocumentInfo ReadDocument(string clientId, string id, bool content, out byte[] plain) {
            plain = null;
            string path = DocumentPath(id);
            if (!Exists(path)) throw new FileNotFoundException("Document unavailable.");
            using (FileStream stream = File.OpenRead(path))
            using (BinaryReader reader = new BinaryReader(stream)) {
                int size = reader.ReadInt32();
                if (size < 1 || size > MaxHeader || stream.Length > MaxDoc + 65536) throw new InvalidDataException("Invalid document header.");
                byte[] headerBytes = Decrypt("header/" + id, reader.ReadBytes(size));
                using (BinaryReader header = new BinaryReader(new MemoryStream(headerBytes), Utf8)) {
                    string owner = header.ReadString(); CheckClient(owner);
                    if (owner != clientId && (content || clientId != null)) return null;
                    DocumentInfo info = new DocumentInfo { id = id, clientId = owner, name = header.ReadString(), addedAt = header.ReadString(), size = header.ReadInt64() };
                    int encrypted = header.ReadInt32();
                    // The recorded sealed length must equal the bytes left in the file, and the
                    // header must be fully consumed, so truncated, padded or spliced files fail.
                    if (info.size < 1 || info.size > MaxDoc || encrypted < 1 || encrypted != stream.Length - stream.Position || header.BaseStream.Position != headerBytes.Length) throw new InvalidDataException("Invalid document metadata.");
                    DateTime.ParseExact(info.addedAt, "o", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind); CheckFormat(info.name, null);
                    if (content) { plain = Decrypt("document/" + owner + "/" + id, reader.ReadBytes(encrypted));
                        if (plain.Length != info.size) throw new InvalidDataException("Incomplete document."); CheckFormat(info.name, plain); }
                    return info;
                }
            }
        }
        /// <summary>
        /// Other clients' documents are skipped, but one damaged document aborts the whole list.
        /// Descending ordinal order on addedAt puts the newest first for Import's fixed-width UTC
        /// timestamps.
        /// </summary>
        internal DocumentInfo[] ListDocuments(string clientId) {
            CheckClient(clientId); List<DocumentInfo> result = new List<DocumentInfo>();
            using (Gate()) foreach (string file in Documents(0)) {
                byte[] unused; DocumentInfo info = ReadDocument(clientId, Path.GetFileNameWithoutExtension(file), false, out unused);
                if (info != null) result.Add(info);
            }
            result.Sort((a, b) => string.CompareOrdinal(b.addedAt, a.addedAt)); return result.ToArray();
        }
        /// <summary>
        /// Metadata for every client's documents, sorted by id; no content is decrypted.
        /// </summary>
        internal DocumentInfo[] Inventory() {
            using (Gate()) {
                List<DocumentInfo> result = new List<DocumentInfo>();
                foreach (string file in Documents(0)) { byte[] unused; result.Add(ReadDocument(null, Path.GetFileNameWithoutExtension(file), false, out unused)); }
                result.Sort((a, b) => string.CompareOrdinal(a.id, b.id)); return result.ToArray();
            }
        }
        /// <summary>
        /// A document owned by another client throws like a missing one, and the plain bytes are
        /// zeroed after Base64 encoding.
        /// </summary>
        internal string ProtectedRead(string clientId, string id) {
            CheckClient(clientId);
            using (Gate()) {
                byte[] plain; if (ReadDocument(clientId, id, true, out plain) == null) throw new FileNotFoundException();
                try { return Convert.ToBase64String(plain); } finally { Array.Clear(plain, 0, plain.Length); }
            }
        }
        /// <summary>
        /// The decrypted content must match the target's extension, so exporting a PNG to
        /// report.pdf throws. The target is written after the lock is released, and CreateNew never
        /// overwrites an existing file.
        /// </summary>
        internal void Export(string clientId, string id, string userChosenPath) {
            CheckClient(clientId);
            string target = UserFile(userChosenPath); byte[] plain = null;
            try {
                using (Gate()) if (ReadDocument(clientId, id, true, out plain) == null) throw new FileNotFoundException("Document unavailable.");
                CheckFormat(Path.GetFileName(target), plain);
                using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    try { output.Write(plain, 0, plain.Length); output.Flush(true); }
                    catch { output.Dispose(); File.Delete(target); throw; }
            } finally { if (plain != null) Array.Clear(plain, 0, plain.Length); }
        }
        /// <summary>
        /// The header is read first, so an id owned by another client throws as if it were missing.
        /// </summary>
        internal void DeleteDocument(string clientId, string id) {
            CheckClient(clientId);
            using (Gate()) { byte[] unused; if (ReadDocument(clientId, id, false, out unused) == null) throw new FileNotFoundException("Document unavailable."); File.Delete(DocumentPath(id)); }
        }
    }
    /// <summary>
    /// The main window: a WebView2 page owns the workspace and calls the vault by web messages.
    /// Each request {id, op, ...} is answered with {id, value}, or {id, error} holding the message
    /// of the exception it threw.
    /// </summary>
    sealed class DesktopWindow : Form {
        const string Formats = "PDF, PNG or JPEG|*.pdf;*.png;*.jpg;*.jpeg";
        readonly string dataDirectory;
        readonly WebView2 web;
        // A 20 MiB document comes back as about 27 MB of Base64, past the default 2 MB limit.
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        Vault vault;
        internal DesktopWindow(string dataDirectory) {
            this.dataDirectory = dataDirectory;
            Text = "Closing Lantern " + Program.Version; Width = 1100; Height = 750;
            // The default user data folder lies beside the exe, which is not writable under Program Files.
            web = new WebView2 { Dock = DockStyle.Fill, CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = Path.Combine(dataDirectory, "WebView2") } };
            Controls.Add(web);
            Load += async (sender, e) => {
                await web.EnsureCoreWebView2Async();
                // Import and export open modal dialogs, so the work runs after the event returns.
                web.CoreWebView2.WebMessageReceived += (source, message) => { string request = message.WebMessageAsJson; BeginInvoke((Action)(() => Answer(request))); };
                using (StreamReader page = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("ClosingLantern.src.index.html")))
                    web.CoreWebView2.NavigateToString(page.ReadToEnd());
            };
        }
        void Answer(string message) {
            object id = null, reply;
            try {
                Dictionary<string, object> request = (Dictionary<string, object>)json.DeserializeObject(message);
                request.TryGetValue("id", out id);
                reply = new { id, value = Run(request) };
            } catch (Exception error) { reply = new { id, error = error.Message }; }
            web.CoreWebView2.PostWebMessageAsJson(json.Serialize(reply));
        }
        object Run(Dictionary<string, object> request) {
            Func<string, string> arg = name => { object value; request.TryGetValue(name, out value); return value as string; };
            string client = arg("client"), doc = arg("doc");
            switch (arg("op")) {
                case "open": {
                    string profile = arg("profile"); Vault opened = new Vault(dataDirectory, profile);
                    // Pending reads Recovered from the last read, so it must follow Load.
                    string state = opened.Load(); bool recovered = WorkspaceRecovery.Pending(dataDirectory, profile, opened);
                    vault = opened; return new { state, recovered };
                }
                case "save": vault.Save(arg("state")); return null;
                case "finish": WorkspaceRecovery.Finish(dataDirectory, vault); return null;
                case "list": return vault.ListDocuments(client);
                case "inventory": return vault.Inventory();
                case "import":
                    using (OpenFileDialog dialog = new OpenFileDialog { Filter = Formats })
                        return dialog.ShowDialog(this) == DialogResult.OK ? vault.Import(client, dialog.FileName) : null;
                case "read": return vault.ProtectedRead(client, doc);
                case "export":
                    using (SaveFileDialog dialog = new SaveFileDialog { Filter = Formats, FileName = arg("name") })
                        if (dialog.ShowDialog(this) == DialogResult.OK) vault.Export(client, doc, dialog.FileName);
                    return null;
                case "delete": vault.DeleteDocument(client, doc); return null;
                default: throw new ArgumentException("Unknown request.");
            }
        }
    }
}
