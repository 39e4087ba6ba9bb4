/*
 * Copies a saved model's file into a per-document folder under a snapshot root, writes a JSON
 * sidecar with its SHA-256 and metadata beside it, and indexes the result in memory by snapshot id
 * and by the first snapshot of each plan. Before each copy, Prune deletes the oldest unprotected
 * items so that the document folder stays within its count and byte caps and the whole root stays
 * within its byte cap, counting the estimated size of the coming copy. Intact rechecks a copy's
 * hash before it is used. PrepareRestore copies the snapshot to a newly claimed restore file and,
 * when the document's own file exists, also keeps a copy of that file. RestoreReceipt turns the
 * outcome of the return into a receipt message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace DraraNex.Bridge.V2
{
    /// <summary>
    /// The record indexes and the running plan exist only in memory. Find therefore knows only
    /// snapshots taken through this instance, while pruning sees every snapshot on disk.
    /// </summary>
    public sealed class SnapshotStore
    {
        public const string HostKind = "revit";
        /// <summary>
        /// These are the defaults for the constructor's limits: at most 10 snapshots per document
        /// folder, 4 GiB per document folder, 16 GiB for the whole root, and the 2 newest snapshots
        /// of a folder are exempt from per-folder pruning.
        /// </summary>
        public const int MaxPerDocument = 10;
        public const long CapDocumentBytes = 4294967296L;
        public const long CapRootBytes = 17179869184L;
        public const int KeepNewest = 2;
        public const string DefaultFolderName = "snapshots-production";
        /// <summary>
        /// This bounds the name search in PrepareRestore, so a folder full of taken names ends in
        /// an exception instead of a loop.
        /// </summary>
        private const int MaxRestoreNameTries = 1000;

        /// <summary>
        /// These are CreateFileW arguments: share read, write and delete so that others can keep
        /// using the folder, open only an existing path, and backup semantics, which CreateFileW
        /// requires to open a handle to a directory.
        /// </summary>
        private const uint ShareReadWriteDelete = 7u;
        private const uint OpenExisting = 3u;
        private const uint BackupSemantics = 0x02000000u;

        /// <summary>
        /// Looks up environment variables by name. Root reads the configured folder and
        /// LOCALAPPDATA through it.
        /// </summary>
        private readonly Func<string, string> _env;
        private readonly int _maxPerDocument;
        private readonly long _capDocumentBytes;
        private readonly long _capRootBytes;
        private readonly int _keepNewest;
        /// <summary>
        /// Holds the last non-null plan id given to Take. It is kept across calls, so a later Take
        /// without a plan id still protects that plan's snapshots from pruning.
        /// </summary>
        private string _runningPlan;

        private readonly Dictionary<string, SnapshotRecord> _snapshots = new Dictionary<string, SnapshotRecord>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a plan id to the first snapshot taken for that plan. Later snapshots of the same
        /// plan never replace it.
        /// </summary>
        private readonly Dictionary<string, SnapshotRecord> _plans = new Dictionary<string, SnapshotRecord>(StringComparer.Ordinal);

        /// <summary>
        /// Matches ids made by NewId: "snap-", an 8-digit date, a 6-digit time, then 8 lowercase
        /// hex digits. ItemsIn uses it to recognise sidecar names.
        /// </summary>
        private static readonly Regex SnapshotIdPattern = new Regex("^snap-\\d{8}-\\d{6}-[0-9a-f]{8}\\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches the restore- and ondisk- files made by PrepareRestore. ItemsIn treats these as
        /// backups, which pruning never deletes.
        /// </summary>
        private static readonly Regex BackupFile = new Regex("^(?:restore|ondisk)-[A-Za-z0-9_-]+\\.(?:rvt|rfa|rte|rft)\\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches folder names made by FolderName: "revit-" followed by 32 hex digits.
        /// </summary>
        private static readonly Regex DocumentFolder = new Regex("^revit-[0-9a-f]{32}\\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Only FinalDirectory uses these two imports, to resolve a folder to its final path on
        /// disk.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle OpenForFinalPath(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

        [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, char[] path, uint length, uint flags);

        /// <summary>
        /// Holds the files deleted by the pruning in the latest Take. Each call replaces the list,
        /// and it is left empty when pruning threw.
        /// </summary>
        public List<string> Pruned { get; private set; } = new List<string>();

        /// <summary>
        /// Optional hook, called with each candidate path just before Claim tries to create it.
        /// When it is null, the call is skipped.
        /// </summary>
        internal Action<string> BeforeClaim { get; set; }

        /// <summary>
        /// The limits are stored exactly as given, without any range check.
        /// </summary>
        public SnapshotStore(Func<string, string> env, int maxPerDocument = MaxPerDocument, long capDocumentBytes = CapDocumentBytes, long capRootBytes = CapRootBytes, int keepNewest = KeepNewest)
        {
            _env = env;
            _maxPerDocument = maxPerDocument;
            _capDocumentBytes = capDocumentBytes;
            _capRootBytes = capRootBytes;
            _keepNewest = keepNewest;
        }

        /// <summary>
        /// Root is recomputed on every call. A configured folder, trimmed, wins but must be fully
        /// qualified, or the call throws. Otherwise the root is LOCALAPPDATA, or the temp folder
        /// when that variable is blank, plus two fixed subfolders.
        /// </summary>
        public string Root()
        {
            string configured = DevEnvironment.Read("INTERSTITIAL_DEV_SNAPSHOT_DIR", _env)?.Trim();
            if (!string.IsNullOrEmpty(configured))
            {
                if (!Path.IsPathFullyQualified(configured))
                {
                    throw new SnapshotException("INTERSTITIAL_DEV_SNAPSHOT_DIR must be an absolute folder (" + configured + ")", false);
                }
                return configured;
            }
            string baseFolder = _env("LOCALAPPDATA");
            if (string.IsNullOrWhiteSpace(baseFolder))
            {
                baseFolder = Path.GetTempPath();
            }
            return Path.Combine(baseFolder, "SyraTec", DefaultFolderName);
        }

        /// <summary>
        /// The same id always gives the same folder. The first 32 lowercase hex characters of the
        /// SHA-256 of the UTF-8 id are kept, which gives names such as "revit-" plus 32 hex digits.
        /// </summary>
        public static string FolderName(string documentId)
        {
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(documentId))).ToLowerInvariant();
            return "revit-" + hash.Substring(0, 32);
        }

        public string FolderFor(string documentId)
        {
            return Path.Combine(Root(), FolderName(documentId));
        }

        /// <summary>
        /// Time is only given to the second, so two snapshots taken in the same second differ only
        /// in their 4 random bytes. Because Take copies without overwrite, a collision makes that
        /// copy fail rather than replace an existing file.
        /// </summary>
        public static string NewId(DateTime utc)
        {
            string date = utc.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            string time = utc.ToString("HHmmss", CultureInfo.InvariantCulture);
            string random = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
            return $"snap-{date}-{time}-{random}";
        }

        /// <summary>
        /// The file is streamed into the hash, so a large model is never read into memory whole.
        /// </summary>
        public static string Sha256File(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            }
        }

        public SnapshotRecord Find(string id)
        {
            return _snapshots.TryGetValue(id, out SnapshotRecord record) ? record : null;
        }

        /// <summary>
        /// Returns null both for an unknown id and for a snapshot of a different document, compared
        /// by exact ordinal match.
        /// </summary>
        public SnapshotRecord FindForDocument(string id, string documentId)
        {
            SnapshotRecord record = Find(id);
            if (record == null || !string.Equals(record.DocumentId, documentId, StringComparison.Ordinal))
            {
                return null;
            }
            return record;
        }

        /// <summary>
        /// Returns the first snapshot recorded for the plan, or null when the plan id is null or no
        /// snapshot exists for it.
        /// </summary>
        public SnapshotRecord PlanSnapshot(string planId)
        {
            if (planId == null || !_plans.TryGetValue(planId, out SnapshotRecord record))
            {
                return null;
            }
            return record;
        }

        /// <summary>
        /// "before_action" asks for a snapshot every time. "before_plan" asks only when there is no
        /// plan id or the plan has no snapshot yet. Any other policy, null included, asks for none.
        /// </summary>
        public bool Wanted(string policy, string planId)
        {
            switch (policy)
            {
                case "before_action":
                    return true;
                case "before_plan":
                    return planId == null || !_plans.ContainsKey(planId);
                default:
                    return false;
            }
        }

        /// <summary>
        /// The steps run in a fixed order: check the path and mode, create the folder, note the
        /// running plan, prune, save if asked, then copy, hash, write the sidecar and record. The
        /// second argument of every SnapshotException says whether the model had been saved, and
        /// only a failure after a successful save sets it to true.
        /// </summary>
        public SnapshotRecord Take(SnapshotDocInfo doc, string mode, string planId, string commandId, UndoMark mark, Action saveFirst, DateTime? nowUtc = null)
        {
            string source = doc.PathName;
            if (string.IsNullOrEmpty(source))
            {
                throw new SnapshotException("the document has never been saved (snapshot mode needs_path); save it in Revit first", false);
            }
            if (mode != "copy" && mode != "save_then_copy")
            {
                throw new SnapshotException("no snapshot in mode " + mode, false);
            }

            DateTime takenAt = nowUtc ?? DateTime.UtcNow;
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();

            string folder;
            try
            {
                folder = FolderFor(doc.DocumentId);
                Directory.CreateDirectory(folder);
            }
            catch (SnapshotException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SnapshotException($"the snapshot folder cannot be created ({ex.GetType().Name}: {ex.Message})", false);
            }

            if (planId != null)
            {
                _runningPlan = planId;
            }

            try
            {
                // Protects both the current plan and the running plan; Distinct removes the
                // duplicate when they are the same. A failure in pruning never blocks the
                // snapshot: the failure is swallowed and Pruned is reset.
                List<string> protectPlans = new[] { planId, _runningPlan }.Where(p => p != null).Distinct().ToList();
                Pruned = Prune(folder, protectPlans, Estimate(folder, source));
            }
            catch
            {
                Pruned = new List<string>();
            }

            bool saved = false;
            // The save runs after pruning and before the copy, so the copy holds the saved state.
            // A missing callback throws before anything is saved, and a failed save is reported as
            // unsaved.
            if (mode == "save_then_copy")
            {
                if (saveFirst == null)
                {
                    throw new SnapshotException("save_then_copy without a save", false);
                }
                try
                {
                    saveFirst();
                    saved = true;
                }
                catch (Exception ex)
                {
                    throw new SnapshotException($"Revit could not save the document before the snapshot ({ex.GetType().Name}: {ex.Message}); your model was not saved", false);
                }
            }

            string extension = Path.GetExtension(source);
            if (string.IsNullOrEmpty(extension))
            {
                extension = ".rvt";
            }
            string id = NewId(takenAt);
            // A name in the same folder that differs only in extension, for example snap-….rvt and
            // snap-….json, is how ItemsIn groups a snapshot with its sidecar.
            string target = Path.Combine(folder, id + extension);

            try
            {
                if (!File.Exists(source))
                {
                    throw new FileNotFoundException("the document's file is not on disk", source);
                }
                // Overwrite is false, so an existing file with this name makes the copy throw
                // instead of being replaced.
                File.Copy(source, target, false);
                long bytes = new FileInfo(target).Length;
                // The hash is taken from the stored copy rather than from the source, so it
                // describes exactly the file that Intact and a restore will read.
                string sha256 = Sha256File(target);

                JsonObject sidecar = new JsonObject
                {
                    ["snapshotId"] = id,
                    ["documentId"] = doc.DocumentId,
                    ["sourcePath"] = source,
                    ["bytes"] = bytes,
                    ["sha256"] = sha256,
                    ["takenAt"] = takenAt.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                    ["mode"] = mode,
                    ["planId"] = planId,
                    ["commandId"] = commandId
                };
                // The sidecar holds the hash and takenAt on disk, so Intact and pruning can work
                // on copies that this instance never recorded.
                File.WriteAllText(SidecarPath(target), sidecar.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

                // A copy that is larger than the document cap is still kept, with a note. With the
                // default cap of 4294967296 bytes, a 5000000000-byte copy gets that note.
                SnapshotRecord record = new SnapshotRecord
                {
                    Id = id,
                    Path = target,
                    DocumentId = doc.DocumentId,
                    SourcePath = source,
                    Extension = extension,
                    Bytes = bytes,
                    Ms = watch.ElapsedMilliseconds,
                    Sha256 = sha256,
                    Mode = mode,
                    PlanId = planId,
                    CommandId = commandId,
                    TakenAt = takenAt,
                    Mark = mark,
                    Note = bytes > _capDocumentBytes
                        ? $"the snapshot ({bytes} bytes) alone exceeds the document cap of {_capDocumentBytes} bytes; it is kept"
                        : null
                };
                _snapshots[id] = record;
                // Only the first snapshot of a plan is registered for it. Wanted uses this
                // registration to skip later before_plan snapshots.
                if (planId != null && !_plans.ContainsKey(planId))
                {
                    _plans[planId] = record;
                }
                return record;
            }
            catch (Exception ex)
            {
                // Removes a partial copy. Errors while deleting are ignored, so the original
                // failure is the one reported.
                try
                {
                    if (File.Exists(target))
                    {
                        File.Delete(target);
                    }
                }
                catch
                {
                }
                throw new SnapshotException($"the snapshot file could not be written ({ex.GetType().Name}: {ex.Message}){(saved ? "; your model was saved" : "")}", saved);
            }
        }

        /// <summary>
        /// Requires both files to exist and the current hash to equal both the sidecar's value and
        /// the recorded value. Any read or parse error, or a missing sha256 entry, gives false.
        /// </summary>
        public bool Intact(SnapshotRecord r)
        {
            try
            {
                if (!File.Exists(r.Path) || !File.Exists(SidecarPath(r.Path)))
                {
                    return false;
                }
                JsonNode sidecar = JsonNode.Parse(File.ReadAllText(SidecarPath(r.Path)));
                string actual = Sha256File(r.Path);
                return string.Equals((string)sidecar["sha256"], actual, StringComparison.Ordinal)
                    && string.Equals(r.Sha256, actual, StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the restore path and either the ondisk copy path or null. Numbering starts above
        /// the highest number already used for this snapshot and skips any number whose ondisk file
        /// exists. For example, if restore-ID-3 exists, the search starts at 4, and if ondisk-ID-4
        /// exists, it moves on to 5.
        /// </summary>
        public (string, string) PrepareRestore(SnapshotRecord r, string ownPath)
        {
            string folder = Path.GetDirectoryName(r.Path);
            if (!string.IsNullOrEmpty(ownPath) && InStore(r, ownPath))
            {
                throw new SnapshotException("the open document's file " + ownPath + " is in the snapshot store (an earlier restore could not save it to its own path, or it was opened from there): save it where you want it first (File > Save As)", false);
            }
            // Missing means no copy is kept; a folder or an unreadable path throws here, before
            // any file is created.
            bool keepOwn = !string.IsNullOrEmpty(ownPath) && OwnFileOnDisk(ownPath);
            int number = NextRestoreNumber(folder, r);
            for (int tries = 0; tries < MaxRestoreNameTries; tries++, number++)
            {
                string restorePath = Path.Combine(folder, $"restore-{r.Id}-{number}{r.Extension}");
                string ondiskPath = Path.Combine(folder, $"ondisk-{r.Id}-{number}{r.Extension}");
                if (File.Exists(ondiskPath))
                {
                    continue;
                }
                BeforeClaim?.Invoke(restorePath);
                // Claim creates the name as an empty file, so two restores racing for the same
                // number cannot both get it. A lost race moves on to the next number.
                if (!Claim(restorePath))
                {
                    continue;
                }
                try
                {
                    // Overwrite must be true here, because Claim has already created this file.
                    File.Copy(r.Path, restorePath, true);
                    if (!keepOwn)
                    {
                        return (restorePath, null);
                    }
                    BeforeClaim?.Invoke(ondiskPath);
                    if (!Claim(ondiskPath))
                    {
                        // When the ondisk name is taken, the claimed restore file is dropped, so
                        // the pair keeps matching numbers under the next number.
                        TryDelete(restorePath);
                        continue;
                    }
                    try
                    {
                        File.Copy(ownPath, ondiskPath, true);
                    }
                    catch
                    {
                        TryDelete(ondiskPath);
                        throw;
                    }
                    return (restorePath, ondiskPath);
                }
                catch
                {
                    // A failed copy removes the claimed restore file before the exception goes up,
                    // so no empty claim is left behind.
                    TryDelete(restorePath);
                    throw;
                }
            }
            throw new SnapshotException($"no free restore file name for {r.Id} in {folder} after {MaxRestoreNameTries} tries", false);
        }

        /// <summary>
        /// A file means a copy of it must be kept, and a missing path means there is nothing to
        /// keep. A folder, or a path whose state cannot be read, stops the restore.
        /// </summary>
        private static bool OwnFileOnDisk(string ownPath)
        {
            switch (OwnPathState(ownPath, out string unreadable))
            {
                case OwnPath.Absent:
                    return false;
                case OwnPath.File:
                    return true;
                case OwnPath.Folder:
                    throw new SnapshotException("the document's own path " + ownPath + " is a folder, not a file, so the restore could keep no copy of the document's file", false);
                default:
                    throw new SnapshotException($"whether the document's own file {ownPath} is on disk cannot be read ({unreadable}), so the restore could keep no copy of it", false);
            }
        }

        /// <summary>
        /// A missing file or a missing parent folder counts as Absent. Any other error, such as
        /// denied access, counts as Unreadable and comes with its type and message.
        /// </summary>
        private static OwnPath OwnPathState(string ownPath, out string unreadable)
        {
            unreadable = null;
            FileAttributes attributes;
            try
            {
                attributes = File.GetAttributes(ownPath);
            }
            catch (FileNotFoundException)
            {
                return OwnPath.Absent;
            }
            catch (DirectoryNotFoundException)
            {
                return OwnPath.Absent;
            }
            catch (Exception ex)
            {
                unreadable = ex.GetType().Name + ": " + ex.Message;
                return OwnPath.Unreadable;
            }
            return (attributes & FileAttributes.Directory) == 0 ? OwnPath.File : OwnPath.Folder;
        }

        /// <summary>
        /// Null means saving to the own path may go ahead. When no ondisk copy was kept, the path
        /// is checked again: anything that is now there would be overwritten with no copy kept, so
        /// it is refused.
        /// </summary>
        public static string SaveToOwnPathRefusal(string ownPath, string ondiskPath)
        {
            if (ondiskPath != null)
            {
                return null;
            }
            switch (OwnPathState(ownPath, out string unreadable))
            {
                case OwnPath.Absent:
                    return null;
                case OwnPath.File:
                    return "a file appeared at " + ownPath + " after the restore found nothing there, and no copy of it was kept";
                case OwnPath.Folder:
                    return "a folder appeared at " + ownPath + " after the restore found nothing there";
                default:
                    return $"whether anything is at {ownPath} cannot be read ({unreadable})";
            }
        }

        /// <summary>
        /// The status is always succeeded and DocumentChanged is always true. The message depends
        /// on the case: saved at the own path, the save failed with saveError, or the save was
        /// refused with saveRefusal. saveError is read only in the second case.
        /// </summary>
        public static ReceiptPayload RestoreReceipt(string commandId, string snapshotId, string own, string restorePath, string ondiskPath, LostEdits lost, bool atOwn, string saveError, string saveRefusal, bool restoreKept, long durationMs)
        {
            string message;
            if (atOwn)
            {
                string keptOnDisk = ondiskPath != null ? " Kept: its file as it was on disk at " + ondiskPath + "." : "";
                string keptRestore = restoreKept ? " The restore copy could not be removed and is kept at " + restorePath + "." : "";
                message = $"The model was returned to snapshot {snapshotId} at its own path {own}.{keptOnDisk}{keptRestore} Send cad.hello for the reopened document.";
            }
            else if (saveRefusal == null)
            {
                string copyNote = ondiskPath != null ? " A copy of it is at " + ondiskPath + "." : "";
                message = $"The model was returned to snapshot {snapshotId}, but saving it to its own path failed ({saveError}): it is open from {restorePath}; your file at {own} is as it was.{copyNote} The edits made since the snapshot were discarded with the closed document. Save the model where you want it. Send cad.hello for the reopened document.";
            }
            else
            {
                message = $"The model was returned to snapshot {snapshotId}, but it was not saved to its own path: {saveRefusal}. Nothing at {own} was touched. The edits made since the snapshot were discarded with the closed document. The model is open from the restore copy at {restorePath}, which is kept. Save the model where you want it. Send cad.hello for the reopened document.";
            }

            return new ReceiptPayload
            {
                CommandId = commandId,
                Kind = "restore_snapshot",
                Status = "succeeded",
                Message = message,
                DurationMs = durationMs,
                Restored = new RestoredInfo(snapshotId, atOwn),
                LostEdits = lost,
                DocumentChanged = true,
            };
        }

        /// <summary>
        /// Store root is two levels above the snapshot file. The answer is true when the path's
        /// folder is a document folder, of any document, directly under that root. Both sides are
        /// resolved through FinalDirectory when that works, so a link or a substituted drive that
        /// leads into the store is still caught, and they are compared ignoring case.
        /// </summary>
        public static bool InStore(SnapshotRecord r, string path)
        {
            string pathFolder = Path.GetDirectoryName(Path.GetFullPath(path));
            string root = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(r.Path)));
            if (pathFolder == null || root == null)
            {
                return false;
            }
            pathFolder = FinalDirectory(pathFolder) ?? pathFolder;
            root = FinalDirectory(root) ?? root;
            return DocumentFolder.IsMatch(Path.GetFileName(pathFolder))
                && string.Equals(Path.GetDirectoryName(pathFolder), root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null on any failure and off Windows, and callers then keep the unresolved path.
        /// </summary>
        private static string FinalDirectory(string directory)
        {
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }
            using (SafeFileHandle handle = OpenForFinalPath(directory, 0u, ShareReadWriteDelete, IntPtr.Zero, OpenExisting, BackupSemantics, IntPtr.Zero))
            {
                if (handle.IsInvalid)
                {
                    return null;
                }
                char[] buffer = new char[1024];
                uint length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, 0u);
                // When the buffer is too small, the returned length is the size that is needed, so
                // the call is repeated once with a buffer of that size.
                if (length >= buffer.Length)
                {
                    buffer = new char[(int)length + 1];
                    length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, 0u);
                }
                if (length == 0u || length >= buffer.Length)
                {
                    return null;
                }
                string finalPath = new string(buffer, 0, (int)length);
                // Strips the long-path prefix, turning \\?\UNC\server\share into \\server\share,
                // so the result compares equal to the form GetFullPath gives.
                if (finalPath.StartsWith("\\\\?\\UNC\\", StringComparison.Ordinal))
                {
                    return "\\\\" + finalPath.Substring(8);
                }
                return finalPath.StartsWith("\\\\?\\", StringComparison.Ordinal) ? finalPath.Substring(4) : finalPath;
            }
        }

        /// <summary>
        /// Finds the highest number over both the restore and ondisk files of this id and
        /// extension. For example, restore-ID-2 and ondisk-ID-7 give 8, and no such files give 1.
        /// At most nine digits and NumberStyles.None keep the parse inside int and reject signs.
        /// </summary>
        private static int NextRestoreNumber(string folder, SnapshotRecord r)
        {
            Regex pattern = new Regex(
                "^(?:restore|ondisk)-" + Regex.Escape(r.Id) + "-([0-9]{1,9})" + Regex.Escape(r.Extension) + "\\z",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            int highest = 0;
            foreach (string file in Directory.GetFiles(folder))
            {
                Match match = pattern.Match(Path.GetFileName(file));
                if (match.Success
                    && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int number)
                    && number > highest)
                {
                    highest = number;
                }
            }
            return highest + 1;
        }

        /// <summary>
        /// Returns false only when the file already exists after an IOException. Every other
        /// failure is passed to the caller.
        /// </summary>
        private static bool Claim(string path)
        {
            try
            {
                using (new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                }
                return true;
            }
            catch (IOException) when (File.Exists(path))
            {
                return false;
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
            }
        }

        private static string SidecarPath(string snapshotPath)
        {
            return Path.ChangeExtension(snapshotPath, ".json");
        }

        /// <summary>
        /// Builds the prunable items of one folder. Each sidecar whose name is a snapshot id
        /// becomes one item together with every file that shares its stem. Each restore or ondisk
        /// file becomes a backup item on its own. Other files are ignored. A sidecar that cannot be
        /// read is skipped, so its snapshot is neither counted nor pruned.
        /// </summary>
        private List<Item> ItemsIn(string folder)
        {
            List<Item> items = new List<Item>();
            if (!Directory.Exists(folder))
            {
                return items;
            }
            foreach (string file in Directory.GetFiles(folder).OrderBy(p => p, StringComparer.Ordinal))
            {
                string name = Path.GetFileName(file);
                if (name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && SnapshotIdPattern.IsMatch(Path.GetFileNameWithoutExtension(name)))
                {
                    try
                    {
                        JsonNode sidecar = JsonNode.Parse(File.ReadAllText(file));
                        List<string> files = new List<string> { file };
                        // The stem pattern also matches the sidecar itself, and that is filtered
                        // out here because the sidecar is already in the list.
                        files.AddRange(Directory.GetFiles(folder, Path.GetFileNameWithoutExtension(name) + ".*")
                            .Where(f => !f.EndsWith(".json", StringComparison.OrdinalIgnoreCase)));
                        // When takenAt is missing or cannot be parsed, the sidecar's last write
                        // time orders the item instead.
                        DateTime takenAt = DateTime.TryParse((string)sidecar["takenAt"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime parsed)
                            ? parsed
                            : File.GetLastWriteTimeUtc(file);
                        items.Add(new Item
                        {
                            Folder = folder,
                            Files = files,
                            Bytes = files.Sum(f => new FileInfo(f).Length),
                            TakenAt = takenAt,
                            SnapshotId = (string)sidecar["snapshotId"],
                            PlanId = (string)sidecar["planId"]
                        });
                    }
                    catch
                    {
                    }
                    continue;
                }
                if (BackupFile.IsMatch(name))
                {
                    items.Add(new Item
                    {
                        Folder = folder,
                        Files = new List<string> { file },
                        Bytes = new FileInfo(file).Length,
                        TakenAt = File.GetLastWriteTimeUtc(file),
                        IsBackup = true
                    });
                }
            }
            return items;
        }

        /// <summary>
        /// Uses the size of the folder's newest snapshot as the guess for the coming copy. When
        /// there is none, the source file's size is used, or 0 when the source is missing.
        /// </summary>
        private long Estimate(string folder, string source)
        {
            Item latest = ItemsIn(folder)
                .Where(i => i.SnapshotId != null)
                .OrderBy(i => i.TakenAt)
                .LastOrDefault();
            if (latest != null)
            {
                return latest.Bytes;
            }
            if (!File.Exists(source))
            {
                return 0L;
            }
            return new FileInfo(source).Length;
        }

        /// <summary>
        /// The first pass keeps this folder within its limits by walking its items oldest first,
        /// stopping as soon as the count plus one and the bytes plus the estimate both fit. For
        /// example, with a maximum of 10 and 10 snapshots present, 10 + 1 &gt; 10, so the oldest
        /// unprotected snapshot goes. The second pass enforces the root cap. Other folders' items
        /// are taken first, then this folder's. Backups are left out of the total and never
        /// deleted.
        /// </summary>
        public List<string> Prune(string folder, IReadOnlyCollection<string> protectPlans, long estimate)
        {
            List<string> removed = new List<string>();
            List<Item> items = ItemsIn(folder);
            HashSet<Item> newest = items
                .Where(i => i.SnapshotId != null)
                .OrderBy(i => i.TakenAt)
                .TakeLast(_keepNewest)
                .ToHashSet();

            bool IsProtected(Item i)
            {
                // Protection applies only to this folder: backups, the newest _keepNewest
                // snapshots, and snapshots of the protected plans.
                return i.IsBackup || newest.Contains(i) || (i.PlanId != null && protectPlans.Contains(i.PlanId));
            }

            // A deletion that fails leaves the item in the totals, and the files it did delete are
            // not reported.
            bool Remove(Item i)
            {
                try
                {
                    foreach (string file in i.Files)
                    {
                        if (File.Exists(file))
                        {
                            File.Delete(file);
                        }
                    }
                    removed.AddRange(i.Files);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            bool IsOtherFolder(string d)
            {
                return !string.Equals(Path.GetFullPath(d).TrimEnd('\\'), Path.GetFullPath(folder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            }

            foreach (Item item in items.OrderBy(i => i.TakenAt).ToList())
            {
                bool overCount = items.Count(i => i.SnapshotId != null) + 1 > _maxPerDocument;
                bool overBytes = items.Sum(i => i.Bytes) + estimate > _capDocumentBytes;
                if (!overCount && !overBytes)
                {
                    break;
                }
                if (IsProtected(item))
                {
                    continue;
                }
                if ((item.SnapshotId != null || overBytes) && Remove(item))
                {
                    items.Remove(item);
                }
            }

            string root = Root();
            List<string> otherFolders = Directory.Exists(root)
                ? Directory.GetDirectories(root).Where(IsOtherFolder).ToList()
                : new List<string>();
            List<Item> otherItems = otherFolders
                .SelectMany(ItemsIn)
                .OrderBy(i => i.TakenAt)
                .ToList();

            // Counts only snapshot items, both in this folder and in the other folders, against
            // the root cap.
            long total = otherItems.Where(i => !i.IsBackup).Sum(i => i.Bytes)
                + items.Where(i => !i.IsBackup).Sum(i => i.Bytes);

            foreach (Item item in otherItems.Concat(items.OrderBy(i => i.TakenAt)).ToList())
            {
                if (total + estimate <= _capRootBytes)
                {
                    break;
                }
                if (item.IsBackup)
                {
                    continue;
                }
                // In other folders even the newest snapshots and plan snapshots can be removed,
                // because IsProtected is checked only for this folder's items.
                if ((item.Folder != folder || !IsProtected(item)) && Remove(item))
                {
                    total -= item.Bytes;
                }
            }
            return removed;
        }

        /// <summary>
        /// One prunable unit: a snapshot with its sidecar, or a single backup file. PlanId and
        /// SnapshotId come from the sidecar and stay null for backups.
        /// </summary>
        private sealed class Item
        {
            public long Bytes;
            public DateTime TakenAt;
            public string SnapshotId;
            public string PlanId;
            public bool IsBackup;
            public string Folder = string.Empty;
            public List<string> Files = new List<string>();
        }

        /// <summary>
        /// What is at a document's own path, as read by OwnPathState.
        /// </summary>
        private enum OwnPath
        {
            Absent = 0,
            File = 1,
            Folder = 2,
            Unreadable = 3,
        }
    }
}
