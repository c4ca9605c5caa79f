/*
 * Exercises the step end to end on real images. Helpers draw text into PNG files or pick files
 * from the build's data folder, then copy them into a job's folder as inputs and build step
 * settings. Each test runs the step and reads the outputs back. Tests cover output formats,
 * multi-page input, unsupported extensions, keeping originals, garbage removal, Polish diacritics
 * and cancellation.
 */
using dplib.Models;
using Docnet.Core;
using Docnet.Core.Models;
using System.Drawing;
using System.Drawing.Imaging;
using Xunit;

namespace Workflows.TesseractModule.Tests
{
	public class TesseractStepTests
	{
		/// <summary>
		/// Order matters: the first test expects one output per format, with extensions in this
		/// same order.
		/// </summary>
		private static readonly OcrFormat[] AllFormats = { OcrFormat.PlainText, OcrFormat.Pdf, OcrFormat.Tsv, OcrFormat.HOcr };

		private static string Draw(string text)
		{
			// A fresh Guid name keeps repeated drawings from overwriting each other in the temp
			// folder.
			var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.png");
			using (var image = new Bitmap(900, 120))
			{
				using (var graphics = Graphics.FromImage(image))
				using (var font = new Font("DejaVu Sans", 40))
				{
					graphics.Clear(Color.White);
					graphics.DrawString(text, font, Brushes.Black, 20, 25);
				}
				image.Save(path, ImageFormat.Png);
			}
			return path;
		}

		private static string Data(string name)
		{
			return Path.Combine(AppContext.BaseDirectory, "data", name);
		}

		// The text of a job file: read back with Docnet where it is a PDF.
		private static string Read(WorkflowJobFile file)
		{
			// Any name not ending in .pdf, including .tsv and .hocr, is read as plain text.
			if (!file.FileName.EndsWith(".pdf"))
				return File.ReadAllText(file.FilePath);
			using var reader = DocLib.Instance.GetDocReader(file.FilePath, new PageDimensions(1.0));
			// Each page's text is read separately and the pages are joined with newlines.
			return string.Join("\n", Enumerable.Range(0, reader.GetPageCount()).Select(i =>
			{
				using var page = reader.GetPageReader(i);
				return page.GetText();
			}));
		}

		private static WorkflowJob Job(params string[] sources)
		{
			var job = new WorkflowJob();
			foreach (var source in sources)
			{
				var file = new WorkflowJobFile { GuidWorkflowJob = job.Guid, FileName = Path.GetFileName(source), FileType = JobFileType.Input };
				Directory.CreateDirectory(Path.GetDirectoryName(file.FilePath)!);
				File.Copy(source, file.FilePath);
				job.Files.Add(file);
			}
			return job;
		}

		/// <summary>
		/// With no formats given, PlainText is the only one, so Text sees exactly the .txt output.
		/// </summary>
		private static WorkflowStep Step(bool keepOriginal = false, bool removeGarbage = false, params OcrFormat[] formats)
		{
			return new WorkflowStep
			{
				OcrLanguage = OcrLanguage.English,
				OcrFormats = (formats.Length > 0 ? formats : new[] { OcrFormat.PlainText }).ToList(),
				OcrKeepOriginal = keepOriginal,
				OcrRemoveGarbage = removeGarbage
			};
		}

		private static string Text(WorkflowJob job)
		{
			// Only .txt files are read, so kept inputs and other formats are ignored; several
			// files are joined with newlines.
			return string.Join("\n", job.Files.Where(f => f.FileName.EndsWith(".txt")).Select(Read));
		}

		[Fact]
		public async Task Run_Image_WritesOneFileForEachFormat()
		{
			var job = Job(Draw("Invoice number"));

			await new TesseractStep().Run(null!, job, Step(false, false, AllFormats));

			Assert.Equal(new[] { ".txt", ".pdf", ".tsv", ".hocr" }, job.Files.Select(f => Path.GetExtension(f.FileName)));
			Assert.All(job.Files, f => Assert.Contains("Invoice", Read(f)));
		}

		[Theory]
		[InlineData("pages.tif", "First page\n\fSecond page")]
		[InlineData("doc.pdf", "Hello PDF world")]
		public async Task Run_MultiPageInput_RecognisesEachPage(string name, string expected)
		{
			var job = Job(Data(name));

			await new TesseractStep().Run(null!, job, Step());

			// The tif case expects a form feed between the two pages, so Trim strips only the
			// ends.
			Assert.Equal(expected, Text(job).Trim());
		}

		[Fact]
		public async Task Run_UnsupportedExtension_SetsErrorAndProcessesTheOtherFiles()
		{
			var other = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.docx");
			File.WriteAllText(other, "not an image");
			// The unsupported file comes first, so finding the image's text shows that the step
			// goes on past the error.
			var job = Job(other, Draw("Invoice number"));

			await new TesseractStep().Run(null!, job, Step());

			Assert.Contains(".docx", job.ErrorMessage);
			Assert.Contains("Invoice number", Text(job));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public async Task Run_KeepOriginal_DecidesWhetherInputsStay(bool keepOriginal)
		{
			var job = Job(Draw("Invoice number"));
			var input = job.Files.Single();

			await new TesseractStep().Run(null!, job, Step(keepOriginal));

			// With keepOriginal false, the input must be gone both from the job's list and from
			// disk.
			Assert.Equal(keepOriginal, job.Files.Contains(input));
			Assert.Equal(keepOriginal, File.Exists(input.FilePath));
			Assert.Contains("Invoice number", Text(job));
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public async Task Run_RemoveGarbage_DespecklesGreyAndFallsBackOnColour(bool grey)
		{
			var job = Job(grey ? Data("grey.png") : Draw("Invoice number"));

			await new TesseractStep().Run(null!, job, Step(false, true));

			// LastDespeckleResult is static state left by the last run: true is expected for
			// grey.png and false for the drawn image.
			Assert.Equal(grey, PixLoader.LastDespeckleResult);
			Assert.Contains("Invoice number", Text(job));
		}

		[Fact]
		public async Task Run_Polish_KeepsDiacritics()
		{
			var job = Job(Draw("Zażółć gęślą jaźń"));
			var step = Step();
			step.OcrLanguage = OcrLanguage.Polish;

			await new TesseractStep().Run(null!, job, step);

			Assert.Contains("Zażółć gęślą jaźń", Text(job));
		}

		[Fact]
		public async Task Run_Cancelled_ThrowsAndKeepsOriginals()
		{
			var job = Job(Data("pages.tif"));
			var input = job.Files.Single();

			// An already cancelled token must make Run throw while the job still holds exactly its
			// one input, still on disk.
			await Assert.ThrowsAsync<OperationCanceledException>(() => new TesseractStep().Run(null!, job, Step(), new CancellationToken(true)));

			Assert.Equal(new[] { input }, job.Files);
			Assert.True(File.Exists(input.FilePath));
		}
	}
}
