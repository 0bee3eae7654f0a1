/*
 * Declares an asynchronous remote call that returns the parsed JSON result.
 */
using System.Text.Json;
using System.Threading.Tasks;

namespace SelnoTro
{
	interface IJsonRpcClient
	{
		Task<JsonElement> Call(string method, params object [] @params);
	}
}
