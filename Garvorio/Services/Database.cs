/*
 * Local SQLite store for records derived from Base, keyed by Id. The connection opens on first use
 * and creates its tables then, so callers need no setup step. SyncService uses it to keep track of
 * sync progress.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

using System.IO;

using SQLite;

using Garvorio.Models;
using System.Linq.Expressions;

namespace Garvorio.Services
{
    public class Database
    {
        readonly object thisLock = new object();
        SQLiteAsyncConnection _database;
        SQLiteAsyncConnection DBConnection
        {
            get
            {
                // The lock lets only one caller open the file and create the tables, and Wait
                // blocks until each table exists.
                lock (thisLock)
                {
                    if (_database == null)
                    {
                        string dbPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "garvorio.db3");
                        _database = new SQLiteAsyncConnection(dbPath);
                        _database.CreateTableAsync<Model>().Wait();
                        _database.CreateTableAsync<Inference>().Wait();
                        _database.CreateTableAsync<InferenceItem>().Wait();
                        _database.CreateTableAsync<DatasetItem>().Wait();
                    }
                    return _database;
                }
            }
        }

        public Database()
        {
        }

        /// <summary>
        /// A null expression returns every row of T; otherwise sqlite-net turns the expression into
        /// a SQL WHERE clause.
        /// </summary>
        public Task<List<T>> GetAllAsync<T>(Expression<Func<T, bool>> expression = null) where T : Base, new()
        {
            if (expression != null)
            {
                return DBConnection.Table<T>().Where(expression).ToListAsync();
            }
            else
            {
                return DBConnection.Table<T>().ToListAsync();
            }
        }

        public Task<T> GetAsync<T>(string id) where T : Base, new()
        {
            return DBConnection.Table<T>().Where(i => i.Id == id).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Empties the table, then inserts the items that are distinct by the type's Equals and
        /// returns the number of rows written; a failure partway leaves only the rows written so
        /// far.
        /// </summary>
        public async Task<int> UpdateAll<T>(IList<T> items) where T : Base, new()
        {
            await DBConnection.DeleteAllAsync<T>();
            var distinctItems = items.Distinct().ToList();
            int rows = 0;
            foreach (var item in distinctItems)
            {
                rows += await DBConnection.InsertOrReplaceAsync(item);
            }

            return rows;
        }

        /// <summary>
        /// Deletes by primary key and returns the number of rows removed.
        /// </summary>
        public async Task<int> Delete<T>(string id) where T : Base, new()
        {
            return await DBConnection.DeleteAsync<T>(id);
        }

        /// <summary>
        /// A blank Id gets a new GUID and an insert; the item is then updated if a row with its Id
        /// exists, otherwise inserted, and it is returned with its Id set.
        /// </summary>
        public async Task<T> Save<T>(T item) where T : Base, new()
        {
            if (string.IsNullOrEmpty(item.Id))
            {
                item.Id = Guid.NewGuid().ToString();
                await DBConnection.InsertAsync(item);
            }

            if (await GetAsync<T>(item.Id) != null)
            {
                await DBConnection.UpdateAsync(item);
            }
            else
            {
                await DBConnection.InsertAsync(item);
            }

            return item;
        }
    }
}
