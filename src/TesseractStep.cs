/*
 * Runs OCR over a job's input files synchronously, then adds the generated files to the job and
 * returns an already completed task.
 */
using dplib.Components.Workflows.Interfaces;
using dplib.Context;
using dplib.Models;
using System.Threading;

namespace Workflows.TesseractModule
{
	public class TesseractStep : IStep
	{
		public Task Run(ADbContext ctx, WorkflowJob job, WorkflowStep step, CancellationToken ct = default)
		{
			using (var processor = new TesseractProcessor(job, step))
			{
				var newFiles = processor.Run(ct);

				//Clear files immediately in case something fails
				if (!step.OcrKeepOriginal)
				{
					job.ClearJobFiles(true);
				}

				// The new files are added after clearing, so ClearJobFiles does not remove them.
				foreach (var file in newFiles)
				{
					job.Files.Add(file);
				}
				return Task.CompletedTask;
			}
		}
	}
}
