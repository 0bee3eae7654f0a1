/*
 * Request shape whose property names are the JSON-RPC wire field names.
 */
using System.Text.Json.Serialization;

namespace SelnoTro
{
    class JsonRpcRequest
    {
        public string method { get; set; }
        public object @params { get; set; }
        public uint id { get; set; }
        public string jsonrpc { get; set; } = "2.0";
    }
}
