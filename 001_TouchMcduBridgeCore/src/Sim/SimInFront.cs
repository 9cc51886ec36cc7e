/*
 * Reports whether the foreground process is the simulator. The sim check is cached and the name
 * lookup is repeated only when the foreground process id changes.
 */
namespace TouchMcdu.Bridge.Core.Sim;

/// <summary>
/// Whether the window in front belongs to the simulator.
/// </summary>
public sealed class SimInFront(Func<uint> activeProcessId, Func<uint, string> processName)
{
	private uint _processId;
	private bool _isSim;

	/// <returns>True when the window in front is the simulator, false when it is
	/// something else — including when there is no window to check right now.</returns>
	public bool Check()
	{
		var processId = activeProcessId();
		// An id of 0 returns false without touching the cache.
		if (processId == 0) return false;

		// The name is looked up only when the process in front changes.
		if (processId != _processId)
		{
			_isSim = SimProcess.IsSim(processName(processId));
			_processId = processId;
		}
		return _isSim;
	}
}
