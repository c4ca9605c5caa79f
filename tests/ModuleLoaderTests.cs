/*
 * Checks that a fresh ModuleLoader reports success from AddModule and then from UseModule.
 */
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Workflows.TesseractModule.Tests
{
	public class ModuleLoaderTests
	{
		[Fact]
		public void AddModule_LoadsEngineWithInstalledData()
		{
			var loader = new ModuleLoader();

			Assert.True(loader.AddModule(new ServiceCollection()));
			Assert.True(loader.UseModule());
		}
	}
}
