/*
 * Captures the active drawing's preview image at the window's device-independent size, saves it to
 * a temporary file and returns that file's path.
 */
using System;
using System.Drawing.Imaging;
using Autodesk.AutoCAD.ApplicationServices.Core;
using System.IO;

namespace Plugin.Utils
{
    internal class ScreenshotCreator
    {
        private const string pngFileExtensionConst = ".png";
        /// <summary>
        /// The tick-based name is fixed in the constructor, so every GetScreenshot call on one
        /// instance overwrites the same file; nothing here deletes it.
        /// </summary>
        private readonly string tempImagePath;

        public ScreenshotCreator()
        {
            tempImagePath = Path.Combine(Path.GetTempPath(), DateTime.Now.Ticks + pngFileExtensionConst);
        }

        public string GetScreenshot()
        {
            var activeWindowSize = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Window.DeviceIndependentSize;

            using (var preview = Autodesk.AutoCAD.ApplicationServices.DocumentExtension.CapturePreviewImage(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, Convert.ToUInt32(activeWindowSize.Width), Convert.ToUInt32(activeWindowSize.Height)))
                preview.Save(tempImagePath);

            return tempImagePath;
        }
    }
}
