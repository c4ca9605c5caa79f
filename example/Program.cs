/*
 * Runs the Tesseract step once from the command line. It finds and loads the module's loader, then
 * reads the step settings from a JSON file. Each further argument is copied into the job's folder
 * as an input file. The step then runs with Ctrl+C tied to its cancellation token, and afterwards
 * every file path the job holds and any error message are printed.
 */
using dplib.Components.Workflows.Interfaces;
using dplib.Models;
using log4net;
using log4net.Config;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Workflows.TesseractModule.Example
{
	/// <summary>
	/// Plays the workflow engine's part for one job: loads the module, then runs its step on the
	/// files named after the step's settings.
	/// </summary>
	internal static class Program
	{
		public static async Task<int> Main(string[] args)
		{
			BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()!));
			if (args.Length < 1)
			{
				Console.Error.WriteLine("Usage: example <step.json> <file>...");
				return 2;
			}

			// First throws if the assembly has no non-interface type that implements the loader
			// interface.
			var loaderType = typeof(TesseractStep).Assembly.GetTypes()
				.First(t => typeof(IWorkflowModuleLoader).IsAssignableFrom(t) && !t.IsInterface);
			var loader = (IWorkflowModuleLoader)Activator.CreateInstance(loaderType)!;
			// UseModule runs only after AddModule has succeeded.
			if (!loader.AddModule(new ServiceCollection()) || !loader.UseModule())
			{
				Console.Error.WriteLine("The Tesseract module could not be loaded.");
				return 1;
			}

			var options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
			var step = JsonSerializer.Deserialize<WorkflowStep>(File.ReadAllText(args[0]), options)!;
			var job = new WorkflowJob();
			foreach (var input in args.Skip(1).Select(Path.GetFullPath))
			{
				var file = new WorkflowJobFile { GuidWorkflowJob = job.Guid, FileName = Path.GetFileName(input), FileType = JobFileType.Input };
				Directory.CreateDirectory(Path.GetDirectoryName(file.FilePath)!);
				// File.Copy does not overwrite, so two inputs with the same file name make it
				// throw.
				File.Copy(input, file.FilePath);
				job.Files.Add(file);
			}

			using var cts = new CancellationTokenSource();
			Console.CancelKeyPress += (sender, e) =>
			{
				// Setting Cancel keeps the process alive, so the running step can observe the
				// cancelled token.
				e.Cancel = true;
				cts.Cancel();
			};
			await new TesseractStep().Run(null!, job, step, cts.Token);

			foreach (var file in job.Files)
				Console.WriteLine(file.FilePath);
			if (job.ErrorMessage is not null)
				Console.WriteLine($"Error: {job.ErrorMessage}");
			// The exit code is 0 even when the step left an error message.
			return 0;
		}
	}
}
