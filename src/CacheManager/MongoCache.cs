/*
 * Stores and reads cache entries as Mongo collections, one collection per key inside a
 * caller-named database. The constructor builds a client from connection settings in the app
 * config. Set turns a value into BSON documents via JSON and replaces the collection, while Get
 * reads every document back without its _id as one JSON string. Failures in Set, Get and Remove
 * are caught and not reported.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Options;
using MongoDB.Driver;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace CacheManager
{
    public class MongoCache: IDisposable
    {
        string MongoUsername = ConfigurationManager.AppSettings["MongoUsername"];
        string MongoPassword = ConfigurationManager.AppSettings["MongoPassword"];
        string MongoPort = ConfigurationManager.AppSettings["MongoPort"];
        string MongoHost = ConfigurationManager.AppSettings["MongoHost"];


        MongoClient dbClient = new MongoClient();
        private bool m_Disposed;
        /// <summary>
        /// Static, so it is shared by every instance and overwritten by each new construction.
        /// </summary>
        static dynamic mongoUrl;
        public MongoCache()
        {
            // Built from the MongoUsername, MongoPassword, MongoHost and MongoPort app settings;
            // the client from the field initializer is replaced here.
            mongoUrl = new MongoUrl("mongodb://" + MongoUsername + ":" + MongoPassword + "@" + MongoHost + ":" + MongoPort);
            dbClient = new MongoClient(mongoUrl);
        }

        public void Set(string EnterprisePartnerDB, string CollectionName, dynamic CollectionDetails)
        {
            try
            {
                var mongoDatabase = dbClient.GetDatabase(EnterprisePartnerDB);
                var collection = mongoDatabase.GetCollection<BsonDocument>(CollectionName);

                // Both branches insert the same documents; an existing collection is dropped first
                // so old entries don't remain beside the new ones.
                if (!this.CollectionExists(mongoDatabase, CollectionName))
                {
                    // CollectionDetails must serialize to a JSON array, because the JSON is read
                    // as a sequence of BSON documents.
                    dynamic bsonDocList = BsonSerializer.Deserialize<IEnumerable<BsonDocument>>(JsonConvert.SerializeObject(CollectionDetails));
                    collection.InsertMany(bsonDocList);
                }
                else
                {
                    mongoDatabase.DropCollection(CollectionName);
                    dynamic bsonDocList = BsonSerializer.Deserialize<IEnumerable<BsonDocument>>(JsonConvert.SerializeObject(CollectionDetails));
                    collection.InsertMany(bsonDocList);
                }

               
            }
            catch (Exception ex)
            {

            }
        }


        public dynamic Get(string EnterprisePartnerDB, string CollectionName)
        {
            dynamic cachedObject=null;
            try
            {
                var mongoDatabase = dbClient.GetDatabase(EnterprisePartnerDB);
                var collection = mongoDatabase.GetCollection<BsonDocument>(CollectionName);
                var queryDocument = new BsonDocument();
                var cursor = collection.Find(queryDocument).Project(Builders<BsonDocument>.Projection.Exclude("_id"));
                // A missing or empty collection gives an empty JSON array here; null is returned
                // only if the read throws.
                cachedObject = cursor.ToList().ToJson();

            }
            catch (Exception ex)
            {

            }
            return cachedObject;

        }

        public bool CollectionExists(IMongoDatabase database, string collectionName)
        {
            var filter = new BsonDocument("name", collectionName);
            var options = new ListCollectionNamesOptions { Filter = filter };

            // True when any collection in the database has exactly this name.
            return database.ListCollectionNames(options).Any();
        }

        public bool Remove(string EnterprisePartnerDB)
        {  
            bool result = false;
             var mongoDatabase = dbClient.GetDatabase(EnterprisePartnerDB);
            try
            {
                // The result becomes true only once the drop call returns; any exception leaves it
                // false.
                dbClient.DropDatabase(EnterprisePartnerDB);
                result = true;
            }
            catch (Exception ex)
            {

            }
             return result;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only sets the flag, so a repeated call returns at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_Disposed)
            {
                return;
            }
            m_Disposed = true;
        }
        ~MongoCache()
        {
            Dispose(false);
        }
    }
}
