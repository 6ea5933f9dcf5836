/*
 * Creates the Documents library that the picker page later finds by that title. Its root holds two
 * text files and a Reports folder with two more, so the picker's tree has a folder to open.
 */
using System.Text;
using Microsoft.SharePoint;

namespace Jaldevex.Example
{
    /// <summary>The site's document library for the library's picker: a folder and a few files.</summary>
    internal static class ExampleDocuments
    {
        internal static void Add(SPWeb web)
        {
            SPFolder root = web.Lists[web.Lists.Add("Documents", "", SPListTemplateType.DocumentLibrary)].RootFolder;
            // The true argument overwrites a file of the same name.
            root.Files.Add("Price list.txt", Encoding.UTF8.GetBytes("Prices"), true);
            root.Files.Add("Welcome.txt", Encoding.UTF8.GetBytes("Welcome"), true);
            SPFolder reports = root.SubFolders.Add("Reports");
            reports.Files.Add("2025.txt", Encoding.UTF8.GetBytes("Report 2025"), true);
            reports.Files.Add("2026.txt", Encoding.UTF8.GetBytes("Report 2026"), true);
        }
    }
}
