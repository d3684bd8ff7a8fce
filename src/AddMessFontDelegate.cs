/*
 * Callback type carrying a message plus its color, style and font.
 */
namespace BackupAndRestoreDb
{
    public delegate void AddMessFontDelegate(string mess,System.Drawing.Color c,System.Drawing.FontStyle fs,System.Drawing.Font f);

}
