/*
 * Wraps a StackExchange.Redis connection so callers can read and write raw byte values and hash
 * fields by key. The constructor builds an "ip:port" string from an XML node. Connect opens the
 * multiplexer and exposes a RedisClient on its default database, and Dispose closes it, so Client
 * is meant for use between those two calls. Connect returns the helper itself so it can head a
 * using block.
 */
using System;
using System.Linq;
using System.Xml;
using StackExchange.Redis;

namespace RedisService
{
    /// <summary>
    /// Redis 连接：节点为 bin/ConnCfg.xml 的 ROOT/名称，属性 ip、port
    /// </summary>
    public class RedisHelper : IDisposable
    {
        private string strConn = null;
        private ConnectionMultiplexer conn = null;

        public RedisHelper(XmlNode cfg)
        {
            // Both attributes must exist: a missing ip or port gives a null attribute, and reading
            // its Value throws.
            strConn = cfg.Attributes["ip"].Value + ":" + cfg.Attributes["port"].Value;
        }

        public RedisClient Client { get; private set; }

        /// <summary>
        /// 连接，用 using 释放
        /// </summary>
        public IDisposable Connect()
        {
            conn = ConnectionMultiplexer.Connect(strConn);
            Client = new RedisClient(conn.GetDatabase());
            return this;
        }

        public void Dispose()
        {
            // Clearing conn makes a second Dispose call do nothing.
            if (conn != null) conn.Dispose();
            conn = null;
        }
    }

    /// <summary>
    /// 以字节为值的读写
    /// </summary>
    public class RedisClient
    {
        private IDatabase db = null;

        public RedisClient(IDatabase database)
        {
            db = database;
        }

        public byte[] Get(string strKey)
        {
            // A missing key gives a null RedisValue, which converts to a null byte array.
            return db.StringGet(strKey);
        }

        public void Set(string strKey, byte[] value)
        {
            db.StringSet(strKey, value);
        }

        /// <summary>
        /// 带过期时间(秒)写入，0 为不过期
        /// </summary>
        public void Set(string strKey, byte[] value, int nExpirySeconds, long lExpiryMs)
        {
            // Zero or a negative count writes with no expiry; 60 keeps the key for one minute.
            db.StringSet(strKey, value, nExpirySeconds > 0 ? TimeSpan.FromSeconds(nExpirySeconds) : (TimeSpan?)null);
        }

        public void Del(string strKey)
        {
            db.KeyDelete(strKey);
        }

        public void HSet(string strHash, byte[] field, byte[] value)
        {
            db.HashSet(strHash, field, value);
        }

        public void HDel(string strHash, byte[][] fields)
        {
            db.HashDelete(strHash, fields.Select(f => (RedisValue)f).ToArray());
        }

        /// <summary>
        /// 每个字段一项，不存在的为 null
        /// </summary>
        public byte[][] HMGet(string strHash, params byte[][] fields)
        {
            return db.HashGet(strHash, fields.Select(f => (RedisValue)f).ToArray()).Select(v => (byte[])v).ToArray();
        }
    }
}
