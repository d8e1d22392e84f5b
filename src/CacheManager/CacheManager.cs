/*
 * Selects a per-partner or per-warehouse Mongo database and exposes it through ICacheManager,
 * where each cache key is stored as a whole collection. ManageCache fixes the database name in its
 * constructor and forwards Set, Get and Remove to a MongoCache. Values go in as JSON and come back
 * either as raw JSON or deserialized into the requested type.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CacheManager
{
    /// <summary>
    /// Key strings for ICacheManager calls; through ManageCache each one names a Mongo collection.
    /// </summary>
    public class CacheConstant
    {
        public static readonly string PhoneModelTac = "PhoneModelTac";
        public static readonly string PhoneModelDetails = "PhoneModelDetails";
        public static readonly string GradingDetails = "GradingDetails";
        public static readonly string PricingDetails = "PricingDetails";
        public static readonly string CalvafenPhoneGradingDetails = "CalvafenPhoneGradingDetails";
        public static readonly string EnterprisePartnerModelConstant = "EnterprisePartnerModelConstant";
        public static readonly string CalvafenDefaultPricingConstant = "CalvafenDefaultPricingConstant";
        public static readonly string WarehouseData = "WarehouseData";
        public static readonly string WarehouseGrading = "WarehouseGrading";
        public static readonly string PriceForTradeInPro = "PriceForTradeInPro";
        public static readonly string LogisticsDefault = "LogisticsDefault";
        public static readonly string PricingCacheAudit = "PricingCacheAudit";
        public static readonly string TradeInDevices = "TradeInDevices";
    }

    public class ManageCache : ICacheManager
    {
        /// <summary>
        /// Fixed at construction; every call on this instance reads, writes or drops this database.
        /// </summary>
        private string DatabaseName;
        private int CacheType;
        MongoCache client;

        /// <summary>
        /// Leaves the client unset, so this instance can't serve Set, Get or Remove.
        /// </summary>
        public ManageCache()
        {
            this.DatabaseName = string.Empty;
            this.CacheType = 0;

        }


        /// <summary>
        /// A positive partner ID takes precedence over Warehouse, so partner 7 maps to the database
        /// "RalsaFen_Partner_7". The Mongo store is created only when CacheTypeID is 1.
        /// </summary>
        public ManageCache(int CacheTypeID, int EnterprisePartnerID, int? Warehouse = 0)
        {
            if (EnterprisePartnerID > 0)
            {
                this.DatabaseName = "RalsaFen_Partner_" + EnterprisePartnerID;
                this.CacheType = CacheTypeID;
                if (CacheTypeID == 1)
                {
                    client = new MongoCache();
                }
                
            }
            else if (Warehouse != null && Warehouse > 0)
            {
                this.DatabaseName = "RalsaFen_Warehouse_" + Warehouse;
                this.CacheType = CacheTypeID;
                if (CacheTypeID == 1)
                {
                    client = new MongoCache();
                }
            }

        }

        /// <summary>
        /// The key becomes the collection name, and that collection's earlier contents are replaced
        /// by the value's elements.
        /// </summary>
        void ICacheManager.Set<T>(string key, T value)
        {
              client.Set(this.DatabaseName, key, value);
        }

        /// <summary>
        /// The Mongo store returns a JSON string, which is handed back as is for string and
        /// deserialized into any other T.
        /// </summary>
        T ICacheManager.Get<T>(string key)
        {
            dynamic data = client.Get(this.DatabaseName, key);

            // The null check matters only when the store's read threw, since a missing collection
            // still comes back as an empty JSON array.
            return data == null || typeof(T) == typeof(string) ? data : JsonConvert.DeserializeObject<T>(data);
        }

        /// <summary>
        /// Drops the whole database for this partner or warehouse, not a single key.
        /// </summary>
        bool ICacheManager.Remove()
        {
            return client.Remove(this.DatabaseName);
        }

        /// <summary>
        /// Returns false without touching the store; IsInCache below does the same.
        /// </summary>
        bool ICacheManager.RemoveAll()
        {
            return false;
        }

        bool ICacheManager.IsInCache(string key)
        {
           return false;
        }
    }

}
