/*
 * Turns an image file into outlines for a part. A PDF is first rendered to a temporary PNG by an
 * external Ghostscript process, and other files are loaded directly. The picture is then padded
 * with a one-pixel border, thresholded and traced with marching squares. The results are public
 * fields that are set only when loading succeeds; on failure polygonShape stays null, which is how
 * the picture creator detects a failed conversion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.PlatformAbstract;

using ZenbeLio.MatterControl.PrintLibrary;
using ZenbeLio.MatterControl.SlicerConfiguration;
using ZenbeLio.MarchingSquares;
using ZenbeLio.VectorMath;
using ZenbeLio.Plugins.Picture_Creator;
using ZenbeLio.PolygonMesh;
using ZenbeLio.MatterControl.DataStorage;

namespace ZenbeLio.MatterControl.Plugins.PictureCreator
{
    public class AllDataFromImage
    {
        public List<LineSegment> displayLineSegments = new List<LineSegment>();
        public MarchingSquaresByte marchingSquaresData;
        public ImageBuffer originalImage;
        public List<List<ClipperLib.IntPoint>> polygonShape;
        internal ThresholdMapping thresholdFunction;
        public double Scale;

        public AllDataFromImage(string imagePathAndFile, int startThreshold, int endThreshold)
        {
            originalImage = new ImageBuffer(new BlenderBGRA());
            bool loadedImagesSuccessfully = false;

			if(Path.GetExtension(imagePathAndFile).ToUpper() == ".PDF")
            {
                // Any exception in this branch, for example a missing Ghostscript executable, is
                // swallowed and leaves loadedImagesSuccessfully false.
                try
                {
                    // do the ghostscript work to turn the PDF into a PNG
                    string fullPngFilePath = "ImageConverter_{0}".FormatWith(Path.ChangeExtension(Path.GetRandomFileName(), ".png"));
                    fullPngFilePath = Path.Combine(ApplicationDataStorage.Instance.ApplicationLibraryDataPath, fullPngFilePath);

                    string argString = " -q -dQUIET -dSAFER -dBATCH -dNOPAUSE -dNOPROMPT -dMaxBitmap=500000000 -dAlignToPixels=0 ";
                    argString += " -dGridFitTT=2 -sDEVICE=pngalpha -dTextAlphaBits=4 -dGraphicsAlphaBits=4 -r72x72 -dUseCropBox  ";
                    // Quotes are removed from the path so that it stays inside the quoted -f
                    // argument.
                    argString += "-sOutputFile=\"{0}\" -f\"{1}\"".FormatWith(fullPngFilePath, imagePathAndFile.Replace("\"", ""));

                    Process ghostScriptProcess = new Process();
                    ghostScriptProcess.StartInfo.Arguments = argString;
					string ghostScriptPath = StaticData.Instance.MapPath(Path.Combine("Drivers", "ghostscript", "gswin32c.exe"));                                       
                    ghostScriptProcess.StartInfo.CreateNoWindow = true;
                    ghostScriptProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    ghostScriptProcess.StartInfo.FileName = ghostScriptPath;
                    ghostScriptProcess.StartInfo.UseShellExecute = false;

                    ghostScriptProcess.Start();
                    // Waiting for exit ensures that the PNG is complete before it is loaded and
                    // deleted.
                    ghostScriptProcess.WaitForExit();
                    ghostScriptProcess.Dispose();

                    loadedImagesSuccessfully = ImageIO.LoadImageData(fullPngFilePath, originalImage);
                    File.Delete(fullPngFilePath);
                }
                catch
                {
                }
            }
            else
            {
                loadedImagesSuccessfully = ImageIO.LoadImageData(imagePathAndFile, originalImage);
            }

            if (loadedImagesSuccessfully)
            {
                // resize to add a one pixel border on every side
                ImageBuffer borderedImage = new ImageBuffer(originalImage.Width + 2, originalImage.Height + 2, 32, new BlenderBGRA());
                // The border takes the colour of the top-left pixel as background, so a shape
                // touching the image edge is still surrounded and traces to a closed outline.
                RGBA_Bytes connectedColor = originalImage.GetPixel(0, 0);
                borderedImage.NewGraphics2D().Clear(connectedColor);

                borderedImage.NewGraphics2D().Render(originalImage, 1, 1);

                // From here on the bordered image is used. For a 200×100 file it is 202×102, so
                // the Scale below is min(100/202, 100/102)/1000 ≈ 0.000495, and the full 202
                // 000-unit width in outline units maps to 100.
                originalImage = borderedImage;

                // make a reasonable scale for the work
                Scale = Math.Min(100.0 / originalImage.Width, 100.0 / originalImage.Height) / 1000;
                thresholdFunction = new MapOnMaxIntensity(startThreshold, endThreshold);

                // the dark parts are the part: outlines in thousandths of a pixel, which Scale turns into mm
                marchingSquaresData = new MarchingSquaresByte(originalImage, color => 1 - thresholdFunction.Threshold0To1(color));
                polygonShape = marchingSquaresData.CreateOutlines().ConvertAll(outline => outline.ConvertAll(point => new ClipperLib.IntPoint(point.X * 1000, point.Y * 1000)));
                // If loading failed, this stays the empty list from its initialiser rather than
                // null.
                displayLineSegments = marchingSquaresData.LineSegments;
            }
        }
    }
}
