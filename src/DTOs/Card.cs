/*
 * Holds a guest card as two unsigned numbers, FCard and NCard, split from a scanned track and
 * serialized by Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace Get.Front.CaltaLin.DTOs
{
    internal class Card
    {
        public Card() { }

        public Card(uint fcard, uint ncard)
        {
            this.FCard = fcard;
            this.NCard = ncard;
        }

        [JsonProperty("FCard")]
        internal uint FCard { get; set; }

        [JsonProperty("NCard")]
        internal uint NCard { get; set; }
    }
}
