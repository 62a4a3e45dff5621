/*
 * Reads audit-log type settings through a read-through cache. GetAuditLogTypeConfig looks the
 * description key up as a field of one Redis hash, falls back to a database query on a miss, and
 * writes found rows back through UpdateAuditLogTypeConfig. RedisCommonOpe is one shared instance
 * whose hash methods each open a fresh connection from an XML-configured node, so SetConn must
 * pick that node before they run. The node path lives on the instance and the loaded node in a
 * static field, and SetConn reloads the node only when the path changes. Most failures are logged
 * and swallowed, and callers get an empty or default result instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Data;
using RedisService;
using DBAdapte;
using Newtonsoft.Json;

    /// <summary>
    /// 对象名称：网格公共配置缓存
    /// 主要功能：主要用于和网格缓存直接交互
    /// </summary>
    public class RedisCommonConfig
    {
        /// <summary>
        /// 用户审计类型
        /// </summary>
        public const string userAuditLogType = "tbuserauditlogtype";
        /// <summary>
        /// 网格缓存
        /// </summary>
        public const string strConn = "CacheREDIS";

        /// <summary>
        /// Shape stored as JSON in the hash and filled from the database row. Property names match
        /// the selected columns, and a missing row leaves the numbers at 0 and the description
        /// null.
        /// </summary>
        public class tbuserauditlogtype
        {
            /// <summary>
            /// 日志类型
            /// </summary>
            public int LOGTYPEID { get; set; }
            /// <summary>
            /// 日志描述
            /// </summary>
            public string LOGTYPEDESC { get; set; }
            /// <summary>
            /// 日志级别
            /// </summary>
            public int LOGTYPEEXCEPTLEVEL { get; set; }
            /// <summary>
            /// 是否需要审计
            /// </summary>
            public int ISAUDIT { get; set; }
            /// <summary>
            /// 配置信息是否需要同步
            /// </summary>
            public int ISTOCONFIG { get; set; }
        }

        #region 审计日志缓存方法
        /// <summary>
        /// 审计日志配置缓存
        /// </summary>
        /// <param name="strKey"></param>
        /// <returns></returns>
        public static tbuserauditlogtype GetAuditLogTypeConfig(string strKey)
        {
            // This object is returned as is when the key is empty, when no row matches or when an
            // error occurs, so a LOGTYPEID of 0 marks that no setting was found.
            tbuserauditlogtype auditlogConfig = new tbuserauditlogtype();
            if (string.IsNullOrEmpty(strConn) || string.IsNullOrEmpty(strKey))
            {
                return auditlogConfig;
            }
            try
            {
                // Points the shared instance at the CacheREDIS node before any hash call. The
                // switch persists for every later caller of the same instance.
                RedisCommonOpe.Instance.SetConn(strConn);
                // An empty string here means either a cache miss or a Redis error, since
                // GetHashData returns "" for both, and both take the database path.
                string strResult = RedisCommonOpe.Instance.GetHashData(userAuditLogType, strKey);
                if (string.IsNullOrEmpty(strResult))
                {
                    //缓存里没有则查数据库
                    DBAdapter oConnDB = NorviviaGrid.GetDBAdapter(string.Empty);
                    using (oConnDB.Open())
                    {
                        string strsql = "select LOGTYPEID,LOGTYPEDESC,LOGTYPEEXCEPTLEVEL,ISAUDIT,ISTOCONFIG from tbuserauditlogtype where logtypedesc='{0}'";
                        // Single quotes in the key are doubled so the description stays inside the
                        // quoted literal of the query.
                        using (IDataReader dataReader = oConnDB.ExecuteReader(oConnDB.GetSQL(strsql, strKey.Replace("'", "''"))))
                        {
                            // Only the first row is used. If several rows share the description,
                            // which one wins depends on the database's order.
                            if (dataReader.Read())
                            {
                                int nTemp = 0;
                                // A NULL column reads as DBNull, whose text is empty, so TryParse
                                // fails and the property keeps 0. nTemp is reused for each column.
                                if (int.TryParse(dataReader[0].ToString(), out nTemp))
                                {
                                    auditlogConfig.LOGTYPEID = nTemp;
                                }
                                auditlogConfig.LOGTYPEDESC = dataReader[1].ToString();
                                if (int.TryParse(dataReader[2].ToString(), out nTemp))
                                {
                                    auditlogConfig.LOGTYPEEXCEPTLEVEL = nTemp;
                                }
                                if (int.TryParse(dataReader[3].ToString(), out nTemp))
                                {
                                    auditlogConfig.ISAUDIT = nTemp;
                                }
                                if (int.TryParse(dataReader[4].ToString(), out nTemp))
                                {
                                    auditlogConfig.ISTOCONFIG = nTemp;
                                }
                            }
                        }
                    }

                    // Only found rows are cached, so an unknown description hits the database
                    // again on every call.
                    if (auditlogConfig.LOGTYPEID > 0)
                    {
                        //缓存
                        UpdateAuditLogTypeConfig(strKey, auditlogConfig);
                    }
                }
                else
                {
                    // A cached entry is used without touching the database, so table changes show
                    // only after the hash field is replaced or removed.
                    auditlogConfig = JsonConvert.DeserializeObject<tbuserauditlogtype>(strResult);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a config or connection error, is logged with its full
                // stack, and the object as filled so far is returned.
                SolteTec.Log.Add("GetAuditLogTypeConfig:" + ex.ToString());
            }
            return auditlogConfig;
        }

        /// <summary>
        /// 保存审计日志类型配置内存
        /// </summary>
        /// <param name="info">对象</param>
        public static void UpdateAuditLogTypeConfig(string strKey, tbuserauditlogtype info)
        {
            // Rows without a positive id are never written, matching the check in
            // GetAuditLogTypeConfig.
            if (info.LOGTYPEID > 0)
            {
                RedisCommonOpe.Instance.SetConn(strConn);
                Dictionary<string, string> dicInfo = new Dictionary<string, string>();
                // The key becomes the hash field and the whole object its JSON value, so a later
                // write for the same key replaces the earlier one.
                dicInfo.Add(strKey, JsonConvert.SerializeObject(info));
                RedisCommonOpe.Instance.AddHashData(userAuditLogType, dicInfo);
            }
        }
        #endregion
    }




    /// <summary>
    /// 对象名称：网格公共缓存操作类
    /// 主要功能：主要用于和网格缓存直接交互
    /// </summary>
    public class RedisCommonOpe
    {
        /// <summary>
        /// Eagerly created singleton. Every caller shares it and so shares the node chosen by the
        /// last SetConn.
        /// </summary>
        private static readonly RedisCommonOpe instance = new RedisCommonOpe();
        public static RedisCommonOpe Instance
        {
            get
            {
                return instance;
            }
        }

        public static readonly string strCfgFile = "bin/ConnCfg.xml";
        private static XmlNode ndConn = null;
        /// <summary>
        /// An empty argument leaves the current node. A different name resets the static cache and
        /// loads the new node at once, and this call has no catch around that load.
        /// </summary>
        public void SetConn(string strConn = "")
        {
            if (!string.IsNullOrEmpty(strConn))
            {
                if(strConnNode != "ROOT/" + strConn)
                {
                    strConnNode = "ROOT/" + strConn;
                    ndConn = null;
                    InitConnectNode();
                }
            }
        }
        /// <summary>
        /// Node path used until SetConn picks another.
        /// </summary>
        private string strConnNode { get; set; } = "ROOT/SGREDISREAL";
        private XmlNode InitConnectNode()//加载连接点
        {
            // The node is cached statically; SetConn clears it when the node path changes.
            if (ndConn == null)
            {
                System.Xml.XmlDocument xmldoc = new System.Xml.XmlDocument();
                // The path is the application base directory followed by bin/ConnCfg.xml.
                xmldoc.Load(AppDomain.CurrentDomain.BaseDirectory + strCfgFile);
                // If the node is absent, SelectSingleNode returns null, ndConn stays null and the
                // file is read again on the next call.
                ndConn = xmldoc.SelectSingleNode(strConnNode);
            }
            return ndConn;
        }
       
        /// <summary>
        /// 批量新增更新Hash类型缓存(字典)
        /// </summary>
        /// <param name="name"></param>
        /// <param name="dicInfo"></param>
        public void AddHashData(string name, Dictionary<string, string> dicInfo)
        {
            try
            {
                // A new helper and connection are made per call, and the using block closes the
                // connection after the writes.
                RedisHelper em = new RedisHelper(InitConnectNode());
                using (em.Connect())
                {
                    if (dicInfo != null && dicInfo.Count > 0)
                    {
                        foreach (var item in dicInfo)
                        {
                            // Null values are logged and skipped, while the other entries are
                            // still written.
                            if (item.Value == null)
                            {
                                SolteTec.Log.Add("AddHashData:" + name + "  " + item.Key + "value为空");
                            }
                            else
                            {
                                // One HSet per entry, with keys and values as UTF-8 bytes. If one
                                // fails, entries already set stay written and the rest are
                                // skipped.
                                em.Client.HSet(name, Encoding.UTF8.GetBytes(item.Key), Encoding.UTF8.GetBytes(item.Value));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged here, not the stack trace.
                SolteTec.Log.Add("AddHashData_Dic:" + name + ex.Message);
            }
        }

        /// <summary>
        /// 删除hashset数据
        /// </summary>
        /// <param name="name"></param>
        /// <param name="arrKeys"></param>
        public void RemoveHashData(string name, List<string> arrKeys)
        {
            try
            {
                RedisHelper em = new RedisHelper(InitConnectNode());
                using (em.Connect())
                {
                    // A null or empty list does nothing after connecting.
                    if (arrKeys != null && arrKeys.Count > 0)
                    {
                        List<byte[]> arrRedisKeys = new List<byte[]>();
                        foreach (var item in arrKeys)
                        {
                            arrRedisKeys.Add(Encoding.UTF8.GetBytes(item));
                        }
                        // All fields go in one HDel call, and fields not in the hash are ignored
                        // by Redis.
                        em.Client.HDel(name, arrRedisKeys.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                SolteTec.Log.Add("RemoveHashData:" + name + ex.Message);
            }
        }

        /// <summary>
        /// 根据Key获取类Hashset数据
        /// </summary>
        /// <param name="name">Hashset键</param>
        /// <param name="strKey">主键</param>
        /// <returns></returns>
        public string GetHashData(string name, string strKey)
        {
            string strResultInfo = "";
            try
            {
                RedisHelper em = new RedisHelper(InitConnectNode());
                using (em.Connect())
                {
                    // An empty key returns "" without a query.
                    if (!string.IsNullOrEmpty(strKey))
                    {
                        byte[] arrKey = Encoding.UTF8.GetBytes(strKey);
                        // HMGet with one field returns one entry, null when the field is absent,
                        // so the result stays "" on a miss.
                        em.Client.HMGet(name, arrKey).ToList().ForEach(bysData =>
                        {
                            if (bysData != null) { strResultInfo = Encoding.UTF8.GetString(bysData); }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                SolteTec.Log.Add("GetHashData:" + name + ex.Message);
            }
            return strResultInfo;
        }

        /// <summary>
        /// 根据Key获取类Hashset数据 返回字典
        /// </summary>
        /// <param name="name">Hashset键</param>
        /// <param name="arrIds">主键集合</param>
        /// <returns></returns>
        public Dictionary<string, string> GetHashData(string name, List<string> arrIds)
        {
            Dictionary<string, string> dicResult = new Dictionary<string, string>();
            try
            {
                RedisHelper em = new RedisHelper(InitConnectNode());
                using (em.Connect())
                {
                    // A null list gives an empty dictionary.
                    if (arrIds != null)
                    {
                        List<byte[]> arrRedisKeys = new List<byte[]>();
                        List<string> lstResult = new List<string>();
                        foreach (var item in arrIds)
                        {
                            arrRedisKeys.Add(Encoding.UTF8.GetBytes(item));
                        }
                        // Redis returns one value per requested field in request order, so the
                        // null placeholders for misses keep lstResult aligned with arrIds.
                        em.Client.HMGet(name, arrRedisKeys.ToArray()).ToList().ForEach(bysData =>
                        {
                            if (bysData != null)
                            {
                                string strTemp = Encoding.UTF8.GetString(bysData);
                                lstResult.Add(strTemp);
                            }
                            else
                            {
                                lstResult.Add(null);//保证和请求数量一样
                            }
                        });
                        //遍历
                        for (int i = 0; i < arrIds.Count; i++)
                        {
                            // For example, ids [a, b, a] with values [x, null, x] give {a: x}. b
                            // is dropped as missing and the second a as a duplicate.
                            if(!dicResult.ContainsKey(arrIds[i]) && lstResult.Count > i && lstResult[i] != null)
                            {//保证字典里没有和请求结果里有数据
                                dicResult.Add(arrIds[i], lstResult[i]);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SolteTec.Log.Add("GetHashData:" + name + ex.Message);
            }
            return dicResult;
        }
    }
