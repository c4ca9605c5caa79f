using Docnet.Core.Readers;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using log4net;
using Tesseract;

namespace Workflows.TesseractModule
{
	/// <summary>
	/// Handles loading a <see cref="Pix"/> from various sources while applying some
	/// automatic pre-processing.
	/// </summary>
	internal static class PixLoader
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(PixLoader));
		public static bool? LastDespeckleResult { get; private set; }

		/// <summary>
		/// Processes a <see cref="Pix"/> with DeSpeckle and Deskew.
		/// </summary>
		/// <param name="pix">The source <see cref="Pix"/></param>
		/// <param name="despeckle">If set to <c>true</c> - applies <see cref="Pix.Despeckle(string, int)"/></param>
		/// <returns>A processed <see cref="Pix"/></returns>
		private static Pix ProcessImage(Pix pix, bool despeckle)
		{
			// Reset on every call so a stale value from an earlier page is never read; stays null
			// when despeckle is off or deskew fails.
			LastDespeckleResult = null;
			Pix result = null;

			try
			{
				if (despeckle)
				{
					try
					{
						// The despeckled intermediate is disposed here; only the deskewed result
						// is returned.
						using var despeckled = pix.Despeckle(Pix.SEL_STR2, 2);
						result = despeckled.Deskew();
						LastDespeckleResult = true;
					}
					catch (Exception)
					{
						// Strongly indicates character loss on the OCR
						result = pix.Deskew();
						LastDespeckleResult = false;
					}
				}
				else
				{
					result = pix.Deskew();
				}
			}
			catch (Exception)
			{
				// Some issues with palletized images aren't yet handled by leptonica or are WAI
				return pix.Clone();
			}

			return result;
		}

		/// <summary>
		/// Creates a new <see cref="Pix" /> with the same content as a
		/// managed image stored in memory.
		/// </summary>
		/// <param name="fileBytes">The file to load.</param>
		/// <param name="despeckle">Whether to despeckle the image during pre-processing.</param>
		/// <returns>
		/// A new pix with the managed image's contents.
		/// </returns>
		/// <exception cref="System.IO.IOException">
		/// See <see cref="Tesseract.Interop.ILeptonicaApiSignatures.pixRead"/> for details.
		/// </exception>
		/// <exception cref="TesseractException">
		/// See <see cref="ExternalInterop.TessAPI.pixRead"/> for details.
		/// </exception>
		public static Pix FromMemory(byte[] fileBytes, bool despeckle)
		{
			// The loaded pix is disposed on return; ProcessImage always hands back a separate Pix.
			using (var pix = Pix.LoadFromMemory(fileBytes))
				return ProcessImage(pix, despeckle);
		}

		/// <summary>
		/// Creates a new pix with the same content as a managed file.
		/// </summary>
		/// <param name="filepath">The file to load.</param>
		/// <param name="despeckle">Whether to despeckle the image during pre-processing.</param>
		/// <returns>
		/// A new pix with the file.
		/// </returns>
		/// <exception cref="System.IO.IOException">
		/// See <see cref="Tesseract.Interop.ILeptonicaApiSignatures.pixRead"/> for details.
		/// </exception>
		/// <exception cref="TesseractException">
		/// See <see cref="ExternalInterop.TessAPI.pixRead"/> for details.
		/// </exception>
		public static Pix FromFile(string filepath, bool despeckle)
		{
			using (var pix = Pix.LoadFromFile(filepath))
				return ProcessImage(pix, despeckle);
		}

		/// <summary>
		/// Creates a new pix with the same content as a managed image.
		/// </summary>
		/// <param name="image">The image to copy.</param>
		/// <param name="despeckle">Whether to despeckle the image during pre-processing.</param>
		/// <param name="format">The format to save as. If null, saves as Bmp for better load performance</param>
		/// <returns>
		/// A new pix with the image's contents.
		/// </returns>
		/// <exception cref="System.IO.IOException">
		/// See <see cref="Tesseract.Interop.ILeptonicaApiSignatures.pixRead"/> for details.
		/// </exception>
		/// <exception cref="TesseractException">
		/// See <see cref="ExternalInterop.TessAPI.pixRead"/> for details.
		/// </exception>
		public static Pix FromImage(Image image, bool despeckle, ImageFormat format = null)
		{
			byte[] imageData;
			using (var memStream = new MemoryStream())
			{
				// Bmp is the default because it loads fastest when decoded again.
				image.Save(memStream, format ?? ImageFormat.Bmp);
				imageData = memStream.ToArray();
			}

			return FromMemory(imageData, despeckle);
		}

		/// <summary>
		/// Creates a new pix with the same content as a Docnet PageReader.
		/// </summary>
		/// <param name="page">The page to grab the image from.</param>
		/// <param name="despeckle">Whether to despeckle the image during pre-processing.</param>
		/// <returns>
		/// A new pix with the image's contents.
		/// </returns>
		/// <exception cref="System.IO.IOException">
		/// See <see cref="Tesseract.Interop.ILeptonicaApiSignatures.pixRead"/> for details.
		/// </exception>
		/// <exception cref="TesseractException">
		/// See <see cref="ExternalInterop.TessAPI.pixRead"/> for details.
		/// </exception>
		public static Pix FromPageReader(IPageReader page, bool despeckle)
		{
			// Antialiasing is disabled so glyph edges render as hard pixels for recognition.
			var rawBytes = page.GetImage(Docnet.Core.Models.RenderFlags.DisableTextAntialiasing
												| Docnet.Core.Models.RenderFlags.DisableImageAntialiasing
												| Docnet.Core.Models.RenderFlags.DisablePathAntialiasing
				);
			var width = page.GetPageWidth();
			var height = page.GetPageHeight();

			using (var img = new Bitmap(width, height, PixelFormat.Format32bppArgb))
			{
				var rect = new Rectangle(0, 0, img.Width, img.Height);

				var data = img.LockBits(rect, ImageLockMode.WriteOnly, img.PixelFormat);
				try
				{
					// Assumes the rendered bytes fill exactly width*height*4 bytes, matching the
					// 32bpp ARGB bitmap; a longer buffer would overrun the locked bits.
					Marshal.Copy(rawBytes, 0, data.Scan0, rawBytes.Length);
				}
				finally
				{
					img.UnlockBits(data);
				}

				// Saved as Png so the 32bpp page survives the round trip into Leptonica.
				return FromImage(img, despeckle, ImageFormat.Png);
			}
		}
	}
}
