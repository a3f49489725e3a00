/*
 * Contract for business-process work within a named repository: adding and removing favorite
 * processes, listing startable processes, reading instance history and the processes tied to an
 * entry, and starting one process on several entries.
 */
using System.Web.Security;

namespace Obnevio.WebAccessMobile.Util
{
	internal interface IBusinessProcessService
	{
		void AddFavoriteProcess(string repoName, int processId);
		bool ConfirmAskToStartBusinessProcess(string repoName, int processId);
		BpeInfo GetBpeHistory(string repoName, long bpeid);
		BpEntity[] GetBusinessProcessesByEntry(string dbname, int entryId);
		string[] GetNamesOfStartableProcesses(string repoName, bool includeRetiredFavorites);
		WAMBusinessProcess[] GetStartableProcesses(string repoName, bool includeRetiredFavorites);
		void RemoveFavoriteProcess(string repoName, int processId);
		string StartProcess(string repoName, int processId, int[] entryIds);
	}
}
