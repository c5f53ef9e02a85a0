/*
 * Maps a JSON payment reply that carries only an integer error code.
 */
using Newtonsoft.Json;

namespace Get.Front.CaltaLin.DTOs
{
    internal class PayOrderResponse
    {
        [JsonProperty("error")]
        internal int Error { get; set; }
    }
}
