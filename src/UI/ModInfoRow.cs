/*
 * Plain data holder for one published file's details: its id, title, file name, creation and
 * update times, size and visibility, with no logic.
 */
using System;
using Valve;

namespace Telterex.ModBuddy.SteamWorkshop.UI
{
    public class ModInfoRow
    {
        public ulong PublishedFileId { get; set; }
        public string Title { get; set; }
        public string FileName { get; set; }
        public DateTime TimeCreated { get; set; }
        public DateTime TimeUpdated { get; set; }
        public int FileSize { get; set; }
        public RemoteStoragePublishedFileVisibility Visibility { get; set; }
    }
}
