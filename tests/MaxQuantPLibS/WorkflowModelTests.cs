using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BaseLibS.Param;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Work;
using Xunit;

namespace Tests.MaxQuantPLibS
{
	public class WorkflowModelTests
	{
		/// <summary>
		/// What the window's panels hold goes through the model into a parameter file, and a new model
		/// that loads the file puts the same values and groups back into fresh panels.
		/// </summary>
		[Fact]
		public void PanelValuesRoundTripThroughAParameterFile()
		{
			string file = Path.Combine(Path.GetTempPath(), "mqpar_" + Guid.NewGuid().ToString("N") + ".xml");
			try
			{
				WorkflowModel model = new WorkflowModel();
				model.BasicParams.FilePaths = new[] {"/data/a.raw", "/data/b.raw"};
				model.BasicParams.Experiments = new[] {"A", "B"};
				model.BasicParams.Fractions = new short[] {short.MaxValue, short.MaxValue};
				model.BasicParams.Ptms = new[] {false, false};
				model.BasicParams.ParamGroupIndices = new[] {0, 1};
				Parameters global = model.GetGlobalParameters();
				global.GetParam<bool>("Include contaminants").Value = false;
				Parameters group0 = model.GetGroupParameters();
				Parameters group1 = model.GetGroupParameters();
				group1.GetParam<int>("Max. number of modifications per peptide").Value = 3;
				group1.GetParam<bool>("Re-quantify").Value = true;
				model.UpdateParameters(global, new[] {model.GetGroupParams(group0), model.GetGroupParams(group1)});
				model.SaveParameters(file);

				WorkflowModel loaded = new WorkflowModel();
				BasicParams bp = loaded.LoadParameters(file);
				Assert.Equal(new[] {"/data/a.raw", "/data/b.raw"}, bp.FilePaths);
				Assert.Equal(new[] {0, 1}, bp.ParamGroupIndices);
				Assert.Equal(2, loaded.ParameterGroupCount);
				Parameters global2 = loaded.GetGlobalParameters();
				loaded.SetParametersInGui(global2);
				Assert.False(global2.GetParam<bool>("Include contaminants").Value);
				Parameters group1b = loaded.GetGroupParameters();
				loaded.SetGroupParametersInGui(1, group1b);
				Assert.Equal(3, group1b.GetParam<int>("Max. number of modifications per peptide").Value);
				Assert.True(group1b.GetParam<bool>("Re-quantify").Value);
				Parameters group0b = loaded.GetGroupParameters();
				loaded.SetGroupParametersInGui(0, group0b);
				Assert.False(group0b.GetParam<bool>("Re-quantify").Value);
			}
			finally
			{
				File.Delete(file);
			}
		}

		/// <summary>
		/// The task process rebuilds the worker of each step from the step's id alone, so every step
		/// must get its own kind of worker back.
		/// </summary>
		[Fact]
		public void EveryStepIdRebuildsAWorkerOfThatStep()
		{
			MethodInfo getWorker = typeof(MaxQuantWorkDispatcherUtil).GetMethod("GetWorker", BindingFlags.NonPublic | BindingFlags.Static);
			foreach (Type step in typeof(MaxQuantWorkDispatcher).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(MaxQuantWorkDispatcher)) && !t.IsAbstract))
			{
				var worker = (WorkDispatcher)Activator.CreateInstance(step, true);
				Assert.Equal(step, getWorker.Invoke(null, new object[] {worker.TaskId}).GetType());
			}
		}
	}
}
