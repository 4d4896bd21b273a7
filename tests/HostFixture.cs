using System.IO;
using System.Linq;
using BepInEx.Logging;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// Starts the stand-in game with the plug-in, as the example does, and collects what the host prints and the plug-in logs.
public abstract class HostTest
{
	protected readonly StringWriter Output = new();
	protected readonly Host Host;
	protected static readonly System.Collections.Generic.List<string> Log = new();
	static HostTest() { ManualLogSource.Echo = false; ManualLogSource.Written += (level, source, text) => Log.Add(level + ": " + text); }

	protected HostTest()
	{
		Log.Clear();
		Host = new Host(Output);
		Host.Start();
	}

	protected string Do(params string[] lines)
	{
		int start = Output.GetStringBuilder().Length;
		foreach (string line in lines) Host.Execute(line);
		return Output.ToString().Substring(start);
	}

	protected bool Logged(string fragment) => Log.Any(l => l.Contains(fragment));
}
