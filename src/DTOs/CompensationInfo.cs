/*
 * Maps a JSON reply whose "kompes" array lists a guest's compensation entries, each with counts,
 * amounts, status and a name. DialogHandler reads only the entry named "Компенсация": its Amcom
 * becomes the order's maximum sum, and both Amcom and Kol must be positive.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Get.Front.CaltaLin.DTOs
{
    internal class CompensationInfo
    {
        [JsonProperty("kompes")]
        public List<Compensation> Compensations { get; set; }
    }

    public class Compensation
    {
        [JsonProperty("Vid")]
        public int Vid { get; set; }

        [JsonProperty("KolAll")]
        public int KolAll { get; set; }

        /// <summary>
        /// The amount that DialogHandler copies into OrderData.MaxSum for the matched entry.
        /// </summary>
        [JsonProperty("AMCOM")]
        public int Amcom { get; set; }

        [JsonProperty("STATUS")]
        public int Status { get; set; }

        [JsonProperty("NTAB")]
        public string Ntab { get; set; }

        [JsonProperty("Plans")]
        public int Plans { get; set; }

        [JsonProperty("UNLIM")]
        public int Unlim { get; set; }

        [JsonProperty("NUM")]
        public int Num { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("Kol")]
        public int Kol { get; set; }

        [JsonProperty("Fact")]
        public int Fact { get; set; }
    }
}
