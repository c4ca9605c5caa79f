/*
 * Checks at registration that a Tesseract engine can start with Polish data from the tessdata
 * folder beside the application, logging its version or the failure; it adds no services.
 */
using dplib.Components.Workflows.Interfaces;
using log4net;
using Microsoft.Extensions.DependencyInjection;
using Tesseract;

namespace Workflows.TesseractModule
{
	internal class ModuleLoader : IWorkflowModuleLoader
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(ModuleLoader));

		public bool AddModule(IServiceCollection services)
		{
			try
			{
				//TesseractEngine will throw an exception if it cannot be loaded successfully
				using (
					var te = new TesseractEngine(
						Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "tessdata")),
						"pol",
						EngineMode.Default))
				{
					log.Info($"Loaded Tesseract version {te.Version}");
					return true;
				}
			}
			catch (Exception ex)
			{
				log.Error(ex);
				if (ex.InnerException != null)
					log.Error(ex.InnerException);

				// Returning false reports the module as unavailable instead of letting the
				// exception escape.
				return false;
			}
		}

		public bool UseModule()
		{
			return true;
		}
	}
}
