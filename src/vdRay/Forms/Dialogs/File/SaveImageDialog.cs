/*
 * Builds a save dialog that lists raster image formats, fills in a default name, folder and format
 * from a suggested path, and shows it through the VectorDraw dialog helper. It returns the chosen
 * path, or null if the dialog does not end with OK.
 */
namespace vdRay.Dialogs
{
	using System;
	using System.IO;
    using System.Windows.Forms;
    using System.Drawing.Imaging;
    using VectorDraw.Professional.vdObjects;
    using VectorDraw.Professional.vdPrimaries;
    using VectorDraw.Generics;
    using VectorDraw.Geometry;
    using VectorDraw.Render;
    using VectorDraw.Serialize;
    using VectorDraw.Professional.Utilities;
    using VectorDraw.Professional.Dialogs;

    /// <summary>
    /// Shows a save file dialog for exporting raster images and returns the selected file name.
    /// </summary>
    public static class SaveImageDialog
    {
        /// <summary>
        /// Gets the list of raster image files.
        /// </summary>
        /// <returns></returns>
        private static string GetOpenDlgFilterRasterFormats()
        {
            return "All Images(*.bmp;*.gif;*.jpg;*.tif;*.ico;*.png)|*.bmp;*.gif;*.jpg;*.tif;*.ico;*.png|Bitmaps (*.bmp)|*.bmp|GIF Files (*.gif)|*.gif|JPEG Files (*.jpg)|*.jpg|TIFF Files (*.tif)|*.tif|ICO Files (*.ico)|*.ico|PNG Files (*.png)|*.png||";
        }

        /// <summary>
        /// Returns the 1-based position of the first filter pair whose description contains the
        /// file's upper-cased extension, or -1 if there is no name, no extension or no match. For
        /// "Plan.png", ".PNG" is found in the first description, so the result is 1.
        /// </summary>
        private static int GetSaveDefaultFilterIndex(string filter, string FileName)
        {
            int count = 0;
            if ((FileName == null) || (FileName == "")) return -1;
            if (Path.HasExtension(FileName) == false) return -1;
            string ext = Path.GetExtension(FileName);
            ext = ext.ToUpper();
            string[] split = filter.ToUpper().Split(new char[] { '|' });
            // Steps by two so that only description segments are checked, and count tracks which
            // pair is being checked.
            for (int i = 0; i < split.Length; i++, i++)
            {
                if (split[i].IndexOf(ext) != -1) return count + 1;
                count++;
            }
            return -1;
        }


        /// <summary>
        /// Gets the filename for export raster image.
        /// </summary>
        /// <param name="control">The parent form.</param>
        /// <param name="defaultFileName">The default filename.</param>
        /// <returns></returns>
        public static string GetSaveImageDialog(Control control, vdDocument document, string defaultFileName, out string version)
        {
            // The out value is set before any early return and is never changed after this.
            version = "";
            SaveFileDialog dlg = new SaveFileDialog();


            string filter = GetOpenDlgFilterRasterFormats();
            // Only the text before a '?' would be kept as the filter; the shown string has none,
            // so it is used whole.
            int indOfQuestion = filter.IndexOf('?');
            if (indOfQuestion > 0)
            {
                dlg.Filter = filter.Substring(0, indOfQuestion);
            }
            else dlg.Filter = filter;

            // A null name stays null and skips the defaults below.
            if (defaultFileName == "") defaultFileName = "VectorDraw";

            if ((defaultFileName != null) && (defaultFileName != ""))
            {
                dlg.FileName = vdGlobals.GetFileNameWithoutExtension(defaultFileName);
                dlg.InitialDirectory = vdGlobals.GetDirectoryName(defaultFileName);

                int ind = GetSaveDefaultFilterIndex(filter, defaultFileName);
                // A result of -1 (no match) is turned into 0.
                if (ind <= 0) ind = 0;
                dlg.FilterIndex = ind;
            }

            dlg.RestoreDirectory = true;

            // Cancel or any other result gives null.
            if (VdrawDialogs.ShowDialog(dlg, document, control) != DialogResult.OK) return null;
            return dlg.FileName;

        }

    }
}
