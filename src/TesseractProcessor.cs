/*
 * OCRs a workflow job's input files into one output file per configured OCR format. The
 * constructor loads a Tesseract engine for the step's language. Run sends each input file by
 * extension to the PDF, TIFF or image path, which loads pages through PixLoader, OCRs them with
 * the shared engine and hands them to a renderer from GetResultRenderer. Finished files collect in
 * NewFiles, which Run returns.
 */
using dplib.Components;
using dplib.Components.Workflows;
using dplib.Models;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using log4net;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using Tesseract;

namespace Workflows.TesseractModule
{
	internal class TesseractProcessor : IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(TesseractProcessor));
		/// <summary>
		/// Passed to Docnet's PageDimensions, so PDF pages are rasterised at eight times their base
		/// size before OCR.
		/// </summary>
		private const double SCALING_FACTOR = 8.0;

		private WorkflowJob Job;
		private WorkflowStep Step;
		private TesseractEngine Engine;
		private string TessDataPath;

		//Any generated files are stored here and returned by Run
		private List<WorkflowJobFile> NewFiles;
		private string Title;

		public TesseractProcessor(WorkflowJob job, WorkflowStep step)
		{
			Job = job;
			Step = step;
			// Falls back to DOC when the job has no workflow or the workflow has no name; every
			// rendered document gets this title.
			Title = Job.Workflow?.Name ?? "DOC";

			TessDataPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "tessdata"));
			// The engine constructor throws if the data or native libraries cannot be loaded, so
			// no processor is created in that case.
			Engine = new TesseractEngine(TessDataPath, TesseractLanguage.MapFromOcrLanguage(step.OcrLanguage), EngineMode.LstmOnly);
		}
		/// <summary>
		/// Run OCR on all image files according to step configuration
		/// </summary>
		/// <returns>
		/// Generated files
		/// </returns>
		public IEnumerable<WorkflowJobFile> Run(CancellationToken ct = default)
		{
			// Reset on every Run, so each call returns only the files made during that call.
			NewFiles = new List<WorkflowJobFile>();
			// Outputs go to NewFiles, not Job.Files, so this enumeration is not changed while it
			// runs.
			foreach (var file in Job.Files.Where(f => f.FileType == JobFileType.Input))
			{
				ct.ThrowIfCancellationRequested();
				log.Debug($"Starting processing file {file.FileName} of job {Job.Guid}");
				var extension = Path.GetExtension(file.FilePath).ToLowerInvariant();
				switch (extension)
				{
					case ".pdf":
						ProcessPdf(file, ct);
						break;
					case ".tif" or ".tiff":
						ProcessTiff(file, ct);
						break;
					case ".png" or ".jpg" or ".bmp" or ".gif" or ".jpeg":
						ProcessImage(file, ct);
						break;
					default:
						// An unsupported extension marks the job as failed, but the loop goes on
						// with the remaining files.
						Job.SetErrorState("Cannot extract barcodes - invalid format: %Extension%",
							new { Extension = extension, GuidWorkflowStep = Step.Id });
						break;
				}
			}
			return NewFiles;
		}

		public void ProcessPdf(WorkflowJobFile file, CancellationToken ct = default)
		{
			// The reader is shared, but each format re-renders and re-OCRs every page, so two
			// formats mean two OCR passes per page.
			using var docReader = DocLib.Instance.GetDocReader(file.FilePath, new PageDimensions(SCALING_FACTOR));
			foreach (var ocrFormat in Step.OcrFormats)
			{
				var newFile = CreateNewFile(file);
				using var renderer = GetResultRenderer(ocrFormat, newFile);
				// A null renderer means the format is not handled; its new file is dropped and
				// never added.
				if (renderer is not null)
				{
					log.Debug($"Processing Ocr format {ocrFormat} of file {file.FilePath} of job {file.GuidWorkflowJob}");
					using (var doc = renderer.BeginDocument(Title))
					{
						for (var i = 0; i < docReader.GetPageCount(); i++)
						{
							ct.ThrowIfCancellationRequested();

							using var pageReader = docReader.GetPageReader(i);
							log.Debug($"Loading pix of file {file.FilePath} ({i}) of job {file.GuidWorkflowJob}");
							using var pix = PixLoader.FromPageReader(pageReader, Step.OcrRemoveGarbage);
							log.Debug($"Processing pix of file {file.FilePath} ({i}) of job {file.GuidWorkflowJob}");
							using var page = Engine.Process(pix);
							log.Debug($"Rendering processed page of file {file.FilePath} ({i}) of job {file.GuidWorkflowJob}");
							renderer.AddPage(page);
						}
					}
					log.Debug($"Completed processing Ocr Format {ocrFormat} of file {file.FilePath} of job {file.GuidWorkflowJob}");
					// Added only after the document block has ended, so the renderer has finished
					// the document first.
					NewFiles.Add(newFile);
				}
			}
		}

		public void ProcessTiff(WorkflowJobFile file, CancellationToken ct = default)
		{
			using var image = Image.FromFile(file.FilePath);
			var frameDimensions = new FrameDimension(image.FrameDimensionsList[0]);

			foreach (var ocrFormat in Step.OcrFormats)
			{
				var newFile = CreateNewFile(file);
				using var renderer = GetResultRenderer(ocrFormat, newFile);
				if (renderer is not null)
				{
					log.Debug($"Processing Ocr format {ocrFormat} of file {file.FilePath} of job {file.GuidWorkflowJob}");
					using (var doc = renderer.BeginDocument(Title))
					{
						for (var i = 0; i < image.GetFrameCount(frameDimensions); i++)
						{
							ct.ThrowIfCancellationRequested();

							// Sets which frame Image.Save writes, so it must come before
							// FromImage, which then saves as Bmp by default.
							image.SelectActiveFrame(frameDimensions, i);

							log.Debug($"Loading pix of file {file.FilePath} ({i}) of job {file.GuidWorkflowJob}");
							using var pix = PixLoader.FromImage(image, Step.OcrRemoveGarbage);
							log.Debug($"Processing pix of file {file.FilePath} ({i}) of job {file.GuidWorkflowJob}");
							using var page = Engine.Process(pix);
							log.Debug($"Rendering processed page of file {file.FilePath} ({i}) of job {file.GuidWorkflowJob}");
							renderer.AddPage(page);
						}
					}
					log.Debug($"Completed processing Ocr Format {ocrFormat} of file {file.FilePath} of job {file.GuidWorkflowJob}");
					NewFiles.Add(newFile);
				}
			}
		}

		public void ProcessImage(WorkflowJobFile file, CancellationToken ct = default)
		{
			log.Debug($"Loading pix of file {file.FilePath} of job {file.GuidWorkflowJob}");
			// Unlike the PDF and TIFF paths, the image is OCRed once and the same page is rendered
			// into every format.
			using var pix = PixLoader.FromFile(file.FilePath, Step.OcrRemoveGarbage);
			log.Debug($"Processing pix of file {file.FilePath} of job {file.GuidWorkflowJob}");
			using var page = Engine.Process(pix);
			log.Debug($"Rendering processed page of file {file.FilePath} of job {file.GuidWorkflowJob}");
			foreach (var ocrFormat in Step.OcrFormats)
			{
				var newFile = CreateNewFile(file);
				using var renderer = GetResultRenderer(ocrFormat, newFile);
				if (renderer is not null)
				{
					log.Debug($"Processing Ocr format {ocrFormat} of file {file.FilePath} of job {file.GuidWorkflowJob}");
					ct.ThrowIfCancellationRequested();
					using (var doc = renderer.BeginDocument(Title))
					{
						renderer.AddPage(page);
					}
					log.Debug($"Completed processing Ocr Format {ocrFormat} of file {file.FilePath} of job {file.GuidWorkflowJob}");
					NewFiles.Add(newFile);
				}
			}
		}

		protected WorkflowJobFile CreateNewFile(WorkflowJobFile file)
		{
			// Gets a fresh GUID name, to which GetResultRenderer appends the extension; FileData
			// is deep-cloned and FileType is copied from the source.
			return new WorkflowJobFile()
			{
				GuidWorkflowJob = Job.Guid,
				FileName = Guid.NewGuid().ToString(),
				FileType = file.FileType,
				FileData = file.FileData.DeepClone()
			};
		}

		/// <summary>
		/// Returns null for any other format and appends the extension only when a renderer is
		/// created; the PDF renderer looks for fonts in tessdata.
		/// </summary>
		protected IResultRenderer? GetResultRenderer(OcrFormat format, WorkflowJobFile file)
		{
			IResultRenderer? renderer = null;
			switch (format)
			{
				case OcrFormat.PlainText:
					renderer = ResultRenderer.CreateTextRenderer(file.FilePath);
					file.FileName += ".txt";
					break;
				case OcrFormat.Pdf:
					renderer = ResultRenderer.CreatePdfRenderer(file.FilePath, TessDataPath, false);
					file.FileName += ".pdf";
					break;
				case OcrFormat.Tsv:
					renderer = ResultRenderer.CreateTsvRenderer(file.FilePath);
					file.FileName += ".tsv";
					break;
				case OcrFormat.HOcr:
					renderer = ResultRenderer.CreateHOcrRenderer(file.FilePath, true);
					file.FileName += ".hocr";
					break;
			}
			return renderer;
		}

		public void Dispose()
		{
			Engine?.Dispose();
		}
	}
}
