// Stand-in for the dplib workflow engine: the job, step and file models the module uses.
using System.Text.Json.Nodes;

namespace dplib.Models
{
	public enum JobFileType
	{
		Input
	}

	public enum OcrFormat
	{
		PlainText,
		Pdf,
		Tsv,
		HOcr
	}

	public enum OcrLanguage
	{
		Polish,
		English
	}

	public class Workflow
	{
		public string Name { get; set; } = "";
	}

	public class WorkflowStep
	{
		public Guid Id { get; set; } = Guid.NewGuid();
		public OcrLanguage OcrLanguage { get; set; }
		public List<OcrFormat> OcrFormats { get; set; } = new List<OcrFormat>();
		public bool OcrKeepOriginal { get; set; }
		public bool OcrRemoveGarbage { get; set; }
	}

	public class WorkflowJobFile
	{
		public Guid GuidWorkflowJob { get; set; }
		public string FileName { get; set; } = "";
		public JobFileType FileType { get; set; }
		public JsonNode FileData { get; set; } = new JsonObject();

		/// <summary>
		/// Where the file is stored: a folder of its job under the temporary folder.
		/// </summary>
		public string FilePath => Path.Combine(Path.GetTempPath(), "dplib", GuidWorkflowJob.ToString(), FileName);
	}

	public class WorkflowJob
	{
		public Guid Guid { get; set; } = Guid.NewGuid();
		public Workflow? Workflow { get; set; }
		public List<WorkflowJobFile> Files { get; } = new List<WorkflowJobFile>();
		public string? ErrorMessage { get; private set; }

		/// <summary>
		/// Puts the job into the error state; each %Name% in the message is filled from the property Name of values.
		/// </summary>
		public void SetErrorState(string message, object values)
		{
			foreach (var property in values.GetType().GetProperties())
				message = message.Replace($"%{property.Name}%", property.GetValue(values)?.ToString());
			ErrorMessage = message;
		}

		public void ClearJobFiles(bool deleteFromDisk)
		{
			if (deleteFromDisk)
			{
				foreach (var file in Files)
					File.Delete(file.FilePath);
			}
			Files.Clear();
		}
	}
}
