using dplib.Models;

namespace Workflows.TesseractModule
{
	/// <summary>
	/// Maps the step's OCR language to the name of its Tesseract data in tessdata.
	/// </summary>
	internal static class TesseractLanguage
	{
		public static string MapFromOcrLanguage(OcrLanguage language)
		{
			return language switch
			{
				OcrLanguage.Polish => "pol",
				OcrLanguage.English => "eng",
				_ => throw new ArgumentOutOfRangeException(nameof(language), language, null)
			};
		}
	}
}
