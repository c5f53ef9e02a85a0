/*
 * Persists per-order OrderData as JSON in the Front API custom-data store, keyed by a fixed prefix
 * plus "_" and the order Guid. AddOrUpdate, TryAdd and Save write entries; TryGet and
 * ContainsExternalDataById read a single key; Remove and Clear delete; AllExternalData and GetAll
 * deserialize many entries. Every member builds the same key format inline, so changing the prefix
 * or separator in only one place orphans entries written by the others. The class keeps no state
 * of its own, and all data lives in the host store.
 */
using Get.Front.CaltaLin.DTOs;
using Get.Front.CaltaLin.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Get.Front.CaltaLin.Handlers
{
    internal class CustomDataHandler
    {
        /// <summary>
        /// Overwrites any stored entry for the order: an existing non-empty value is removed before
        /// the new JSON is written, and a null argument is ignored.
        /// </summary>
        public static void AddOrUpdate(OrderData externalData)
        {
            if(externalData == null)
                return;
            var key = "UralCorpit" + string.Format("_{0}", externalData.Id);
            string currentExternalDataJson = PluginContext.Operations.TryGetCustomData(key);
            if (currentExternalDataJson == null)
                currentExternalDataJson = string.Empty;
            // The order is fetched only to put its number into the log message below.
            var order = PluginContext.Operations.GetOrderById(externalData.Id);
            if (!string.IsNullOrEmpty(currentExternalDataJson))
            {
                PluginContext.Operations.TryRemoveCustomData(key);
            }
            PluginContext.Operations.AddOrUpdateCustomData(key, JsonConvert.SerializeObject(externalData));
            if(Properties.Settings.Default.FullLog)
            PluginContext.Log.Info(string.Format("Order {0} (id: {1}). ExternalData has been successfully added. Current ExternalData:\n{2}", order.Number, order.Id,
                            JsonConvert.SerializeObject(externalData, Formatting.Indented)));
        }
        /// <summary>
        /// Returns false with a null output when the key is missing or empty, or when the stored
        /// JSON deserializes to null, such as the text "null". Malformed JSON throws from the
        /// deserializer instead.
        /// </summary>
        public static bool TryGet(Guid Id, out OrderData externalData)
        {
            var key = "UralCorpit" + string.Format("_{0}", Id);
            string currentExternalDataJson = PluginContext.Operations.TryGetCustomData(key);
            if (!string.IsNullOrEmpty(currentExternalDataJson))
                externalData = JsonConvert.DeserializeObject<OrderData>(currentExternalDataJson);
            else
                externalData = null;
            return externalData != null;
        }
        /// <summary>
        /// Writes directly, without the null check, prior removal or logging that AddOrUpdate
        /// performs.
        /// </summary>
        public static void Save(OrderData externalData)
        {
            var key = "UralCorpit" + string.Format("_{0}", externalData.Id);
            PluginContext.Operations.AddOrUpdateCustomData(key, JsonConvert.SerializeObject(externalData));
        }
        public static void Remove(Guid id)
        {
            PluginContext.Operations.TryRemoveCustomData("UralCorpit" + string.Format("_{0}", id));
            
            if (Properties.Settings.Default.FullLog)
                PluginContext.Log.Info(string.Format("Order with id {0} remove from DB.", id));
        }
        /// <summary>
        /// True only when a non-empty value is stored; the JSON is not parsed, so an entry that
        /// would fail deserialization still counts.
        /// </summary>
        public static bool ContainsExternalDataById(Guid Id)
        {
            var key = "UralCorpit" + string.Format("_{0}", Id);
            return !string.IsNullOrEmpty(PluginContext.Operations.TryGetCustomData(key));
        }
        /// <summary>
        /// Follows the same write sequence as AddOrUpdate, but reports success by reading the key
        /// back after writing. It returns false for a null argument, and otherwise true when the
        /// store then holds a non-empty value.
        /// </summary>
        public static bool TryAdd(OrderData externalData) {
            if (externalData == null)
                return false;
            var key = "UralCorpit" + string.Format("_{0}", externalData.Id);
            string currentExternalDataJson = PluginContext.Operations.TryGetCustomData(key);
            if (currentExternalDataJson == null)
                currentExternalDataJson = string.Empty;
            var order = PluginContext.Operations.GetOrderById(externalData.Id);
            if (!string.IsNullOrEmpty(currentExternalDataJson))
            {
                PluginContext.Operations.TryRemoveCustomData(key);
            }
            var jsonData = JsonConvert.SerializeObject(externalData);
            PluginContext.Operations.AddOrUpdateCustomData(key, jsonData);
            if (Properties.Settings.Default.FullLog)
                PluginContext.Log.Info(string.Format("Order {0} (id: {1}). ExternalData has been successfully added. Current ExternalData:\n{2}", order.Number, order.Id,
                    JsonConvert.SerializeObject(externalData, Formatting.Indented)));
            return !string.IsNullOrEmpty(PluginContext.Operations.TryGetCustomData(key));
        }
        /// <summary>
        /// Looks only at the orders returned by GetOrders(false, true) and probes each one's key,
        /// so entries for orders outside that list are skipped, and results follow that list's
        /// order.
        /// </summary>
        public static List<OrderData> AllExternalData()
        {
            var externalDatas = new List<OrderData>();
            var orders = PluginContext.Operations.GetOrders(false, true);
            foreach (var order in orders)
            {
                var data = PluginContext.Operations.TryGetCustomData("UralCorpit" + string.Format("_{0}", order.Id));
                if (!string.IsNullOrEmpty(data))
                {
                    externalDatas.Add(JsonConvert.DeserializeObject<OrderData>(data));
                }
            }
            return externalDatas;
        }
        /// <summary>
        /// Deletes every entry whose key contains the prefix anywhere, not only at its start, so
        /// other keys that contain the same substring are removed too.
        /// </summary>
        public static void Clear()
        {
            foreach (var data in PluginContext.Operations.GetAllCustomData()
                .Where(d => d.Key.Contains("UralCorpit")))
            {
                PluginContext.Operations.TryRemoveCustomData(data.Key);
            }
        }
        /// <summary>
        /// Получить данные о закрытых заказах
        /// </summary>
        /// <returns></returns>
        internal static List<OrderData> GetAll()
        {
            try
            {
                var orderDatas = new List<OrderData>();
                // Unlike AllExternalData, this scans the whole custom-data store, so it also finds
                // entries whose orders GetOrders would not return. Every matching value must
                // deserialize, and the list is then reduced to entries with OrderClosed set.
                foreach (var data in PluginContext.Operations.GetAllCustomData()
                .Where(d => d.Key.Contains("UralCorpit")))
                {
                    orderDatas.Add(JsonConvert.DeserializeObject<OrderData>(data.Value));
                }
                orderDatas = orderDatas.Where(d => d.OrderClosed).ToList();
                return orderDatas;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
