/*
 * Declares the planner connection's public surface, member for member as DaltetecOnlineConnection
 * provides it, so callers can work through this interface. Besides the common sync calls, it
 * exposes the cached school, budget and child schools, the token checks and the raw JSON request.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using OnlineSyncCommon.Utils;


namespace OnlineSyncCommon.Connection
{
    public interface IDaltetecOnlineConnection
    {
        void SetMessenger(IClientOnlineMessages messenger);
        bool HasConnection();
        bool HasValidConnectionSettings();
        Dictionary<string, string> GetConnectionSettings();
        bool ConnectionSettingsChanged(Dictionary<string, string> settings);
        Dictionary<string, string> GetOptions(int dataType);
        int AttemptConnection(bool clear = false);
        School DefaultSchool { get; set; }
        Budget DefaultBudget { get; set; }
        
        List<School> ChildSchools { get; set; }


        string ReadData(int dataType, Dictionary<string, string> options = null);
        void WriteData(int dataType, string json, Dictionary<string, string> options = null);
        string GetPlannerUrl();
        School GetSchool(bool clear = false);
        Budget GetDefaultBudget(bool clear = false);

        JObject GetJson(string apiEndpoint);
        JObject PutJson(string apiEndpoint, string data, Dictionary<string, string> options = null);
        bool TokenExpired();
        void RequestToken();
        /// <summary>
        /// method is GET, POST or the AUTH marker for the token request; retries counts the repeats
        /// made after a wait signal and starts at 0.
        /// </summary>
        JObject JsonRequest(string apiEndpoint,
            string method = "GET",
            string data = null,
            Dictionary<string, string> options = null,
            int retries = 0);
    }
}
