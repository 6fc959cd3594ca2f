// A stand-in for Steamworks.NET's SteamUGC (Workshop): items are created and updated in a local folder of this
// client (workshop/<id>/ with content/, the preview and item.txt); results arrive through SteamAPI.RunCallbacks.
// The local user is subscribed to no item.
namespace Steamworks {
    public static class SteamUGC {
        class Update {
            public PublishedFileId_t item;
            public string title, description, metadata, content, preview;
            public long processed, total;
        }

        static readonly Dictionary<ulong, Update> updates = new();
        static readonly List<Task> uploads = new();
        static ulong last_handle;

        static string Workshop => Path.Combine(SteamAPI.Folder, "workshop");
        static string ItemFolder(PublishedFileId_t id) => Path.Combine(Workshop, id.m_PublishedFileId.ToString());
        static string ContentFolder(PublishedFileId_t id) => Path.Combine(ItemFolder(id), "content");

        public static SteamAPICall_t CreateItem(AppId_t nConsumerAppId, EWorkshopFileType eFileType) {
            var call = SteamAPI.NewCall();
            ulong id;
            lock (updates) {
                Directory.CreateDirectory(Workshop);
                id = 1;
                foreach (var dir in Directory.GetDirectories(Workshop))
                    if (ulong.TryParse(Path.GetFileName(dir), out ulong used) && used >= id)
                        id = used + 1;
                var item = new PublishedFileId_t(id);
                Directory.CreateDirectory(ItemFolder(item));
                File.WriteAllText(Path.Combine(ItemFolder(item), "item.txt"), $"app: {nConsumerAppId.m_AppId}\ntype: {eFileType}\ncreated: {DateTime.UtcNow:u}\n");
            }
            // m_bUserNeedsToAcceptWorkshopLegalAgreement is always false here. The Steam client
            // sets it for a user who has not accepted the Workshop agreement.
            SteamAPI.Finish(call, new CreateItemResult_t { m_eResult = EResult.k_EResultOK, m_nPublishedFileId = new PublishedFileId_t(id) });
            return call;
        }

        public static UGCUpdateHandle_t StartItemUpdate(AppId_t nConsumerAppId, PublishedFileId_t nPublishedFileID) {
            lock (updates) {
                var handle = ++last_handle;
                updates[handle] = new Update { item = nPublishedFileID };
                return new UGCUpdateHandle_t(handle);
            }
        }

        static bool Set(UGCUpdateHandle_t handle, Action<Update> set) {
            lock (updates) {
                if (!updates.TryGetValue(handle.m_UGCUpdateHandle, out var update))
                    return false;
                set(update);
                return true;
            }
        }
        public static bool SetItemTitle(UGCUpdateHandle_t handle, string pchTitle) => Set(handle, u => u.title = pchTitle);
        public static bool SetItemDescription(UGCUpdateHandle_t handle, string pchDescription) => Set(handle, u => u.description = pchDescription);
        public static bool SetItemMetadata(UGCUpdateHandle_t handle, string pchMetaData) => Set(handle, u => u.metadata = pchMetaData);
        public static bool SetItemContent(UGCUpdateHandle_t handle, string pszContentFolder) => Set(handle, u => u.content = pszContentFolder);
        public static bool SetItemPreview(UGCUpdateHandle_t handle, string pszPreviewFile) => Set(handle, u => u.preview = pszPreviewFile);

        public static SteamAPICall_t SubmitItemUpdate(UGCUpdateHandle_t handle, string pchChangeNote) {
            var call = SteamAPI.NewCall();
            Update update;
            lock (updates)
                updates.TryGetValue(handle.m_UGCUpdateHandle, out update);
            if (update == null) {
                SteamAPI.Finish(call, new SubmitItemUpdateResult_t { m_eResult = EResult.k_EResultInvalidParam });
                return call;
            }
            var task = Task.Run(() => {
                var result = new SubmitItemUpdateResult_t { m_nPublishedFileId = update.item };
                try {
                    result.m_eResult = Upload(update, pchChangeNote);
                } catch (IOException) {
                    result.m_eResult = EResult.k_EResultFail;
                } catch (UnauthorizedAccessException) {
                    result.m_eResult = EResult.k_EResultAccessDenied;
                }
                SteamAPI.Finish(call, result);
            });
            lock (uploads)
                uploads.Add(task);
            return call;
        }

        // Copies the content folder and preview into the item's folder, counting bytes for GetItemUpdateProgress.
        static EResult Upload(Update update, string change_note) {
            string item_folder = ItemFolder(update.item);
            if (!Directory.Exists(item_folder))
                return EResult.k_EResultFileNotFound;
            if ((update.content != null && !Directory.Exists(update.content)) || (update.preview != null && !File.Exists(update.preview)))
                return EResult.k_EResultFileNotFound;

            var files = update.content == null ? Array.Empty<string>() : Directory.GetFiles(update.content, "*", SearchOption.AllDirectories);
            long total = files.Sum(file => new FileInfo(file).Length) + (update.preview == null ? 0 : new FileInfo(update.preview).Length);
            Interlocked.Exchange(ref update.total, Math.Max(total, 1));

            if (update.content != null) {
                string fresh = ContentFolder(update.item) + ".new";
                if (Directory.Exists(fresh))
                    Directory.Delete(fresh, true);
                foreach (var file in files) {
                    string target = Path.Combine(fresh, Path.GetRelativePath(update.content, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                    Interlocked.Add(ref update.processed, new FileInfo(file).Length);
                }
                Directory.CreateDirectory(fresh);
                if (Directory.Exists(ContentFolder(update.item)))
                    Directory.Delete(ContentFolder(update.item), true);
                Directory.Move(fresh, ContentFolder(update.item));
            }
            if (update.preview != null) {
                foreach (var old in Directory.GetFiles(item_folder, "preview.*"))
                    File.Delete(old);
                File.Copy(update.preview, Path.Combine(item_folder, "preview" + Path.GetExtension(update.preview)));
                Interlocked.Add(ref update.processed, new FileInfo(update.preview).Length);
            }

            var lines = new List<string>();
            if (update.title != null) lines.Add("title: " + update.title);
            if (update.description != null) lines.Add("description: " + update.description.Replace("\n", "\\n"));
            if (update.metadata != null) lines.Add("metadata: " + update.metadata);
            lines.Add($"update {DateTime.UtcNow:u}: {change_note}");
            File.AppendAllLines(Path.Combine(item_folder, "item.txt"), lines);
            Interlocked.Exchange(ref update.processed, Interlocked.Read(ref update.total));
            return EResult.k_EResultOK;
        }

        /// <summary>
        /// Steamworks.NET's version returns an EItemUpdateStatus; this one returns nothing, and an
        /// unknown handle gives 0 of 0 bytes.
        /// </summary>
        public static void GetItemUpdateProgress(UGCUpdateHandle_t handle, out ulong punBytesProcessed, out ulong punBytesTotal) {
            punBytesProcessed = punBytesTotal = 0;
            lock (updates) {
                if (!updates.TryGetValue(handle.m_UGCUpdateHandle, out var update))
                    return;
                punBytesProcessed = (ulong)Interlocked.Read(ref update.processed);
                punBytesTotal = (ulong)Interlocked.Read(ref update.total);
            }
        }

        internal static void WaitForUploads() {
            Task[] running;
            lock (uploads)
                running = uploads.ToArray();
            Task.WaitAll(running);
        }

        public static uint GetNumSubscribedItems() => 0;
        public static uint GetSubscribedItems(PublishedFileId_t[] pvecPublishedFileID, uint cMaxEntries) => 0;

        // Items of this client's folder count as installed.
        public static uint GetItemState(PublishedFileId_t nPublishedFileID) =>
            Directory.Exists(ContentFolder(nPublishedFileID)) ? (uint)EItemState.k_EItemStateInstalled : (uint)EItemState.k_EItemStateNone;

        public static bool GetItemInstallInfo(PublishedFileId_t nPublishedFileID, out ulong punSizeOnDisk, out string pchFolder, uint cchFolderSize, out uint punTimeStamp) {
            punSizeOnDisk = 0;
            pchFolder = null;
            punTimeStamp = 0;
            string folder = ContentFolder(nPublishedFileID);
            if (!Directory.Exists(folder))
                return false;
            punSizeOnDisk = (ulong)Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length);
            pchFolder = folder.Length < cchFolderSize ? folder : folder.Substring(0, (int)cchFolderSize - 1);
            punTimeStamp = (uint)new DateTimeOffset(Directory.GetLastWriteTimeUtc(folder)).ToUnixTimeSeconds();
            return true;
        }
    }
}
