// Stand-in for the dplib workflow engine: the interfaces through which it loads a module and runs its steps.
using dplib.Context;
using dplib.Models;
using Microsoft.Extensions.DependencyInjection;

namespace dplib.Components.Workflows.Interfaces
{
	public interface IWorkflowModuleLoader
	{
		bool AddModule(IServiceCollection services);

		bool UseModule();
	}

	public interface IStep
	{
		Task Run(ADbContext ctx, WorkflowJob job, WorkflowStep step, CancellationToken ct = default);
	}
}

namespace dplib.Context
{
	public abstract class ADbContext
	{
	}
}
