/*
 * Builds a flat JSON list of the folders and files stored under a path prefix, annotated for a
 * collapsible tree view. SerializeDirectory queries the files table and treats rows without a file
 * name as folders. It then works out each row's display text, depth and starting visibility before
 * serializing the list.
 */
using static PenguinServerMercatorInstance.Divers;
using MercatorApi;
using PenguinServerMercatorInstance;

namespace MercatorPenguinServer.FileView
{
    public class ItemDescriptor
    {
        public Guid Guid { get; set; }
        public string? Text { get; set; }
        public int Level { get; set; }
        public string? FilePath { get; set; }
        public string? FileName { get; set; }
        public DateTime Modif { get; set; }
        public byte[]? Content { get; set; }
        /// <summary>
        /// A row with no file name stands for a folder, and a file row carries its folder's path in
        /// FilePath.
        /// </summary>
        public bool IsFolder => string.IsNullOrEmpty(FileName);
        public bool IsNew { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsVisible { get; set; }
        public bool IsExpanded { get; set; }

        public static string? SerializeDirectory(string repData, string root)
        {
            var items = Api.Zselect<ItemDescriptor>
            (repData, "select id as guid,filepath,filename,isnull(modif,'19000101') from files where filepath like '" + Api.AddBS(root).Replace("'", "''") + "%' order by filepath + isnull(filename,'')");

            if (items == null)
            {
                WebLog("SerializeDirectory : " + Api.GetLastError());
                return null;
            }

            // An empty result gets a lone root folder, so items[0] below exists.
            if (items.Count == 0) items.Add(new ItemDescriptor() { Guid = System.Guid.NewGuid(), FilePath = root });
            // The first row in sort order is taken as the root, and other folder paths are made
            // relative to it.
            string folderRoot = items[0].FilePath;
            items[0].Text = "";
            items[0].IsExpanded = true;
            items.Where(i => i.IsFolder && i != items[0]).ToList().ForEach((i) => i.Text = i.FilePath.Replace(folderRoot, ""));
            items.Where(i => i.IsFolder && i.Text.EndsWith("\\")).ToList().ForEach((i) => i.Text = i.Text.Substring(0, i.Text.Length - 1));
            // Depth counts the separators left after trimming: root C:\Data\ and folder
            // C:\Data\A\B\ give text A\B and level 2.
            items.Where(i => i.IsFolder && i != items[0]).ToList().ForEach((i) => i.Level = 1 + i.Text.Count((n) => n == '\\'));
            items.Where(i => i.IsFolder && i.Level <= 1).ToList().ForEach((i) => i.IsVisible = true);
            foreach (ItemDescriptor item in items.Where(i => !i.IsFolder))
            {
                // First() throws when no folder row has the file's exact path.
                item.Level = items.Where(i => i.IsFolder && i.FilePath == item.FilePath).First().Level + 1;
                item.Text = Api.JustFName(item.FileName);
                item.IsVisible = item.FilePath == folderRoot;
            }
            return Api.JsonConvertSerializeObject(items, true);
        }
    }
}
