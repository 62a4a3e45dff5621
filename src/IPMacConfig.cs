/*
 * Decides access from database rows. IsMeet checks a caller's IP and MAC against the tbIpConfig
 * rows of one type and against the current time window, using IsInIPList and IsInTime for each
 * row. IsPrivAddress checks an IP against a user's own address rows. IsMeetOrigin compares an
 * origin URL's host with the configured IP values. The methods share no state and each works
 * through the adapter it is given.
 */
using System;
using System.Web;
using System.Collections.Generic;
using System.Data;
using DBAdapte;


public class IPMacConfig
{

    /// <summary>
    /// Returns 1 at the first row that matches on IP, MAC and time, and 0 when no row matches or
    /// the type has no rows. The reader is first drained into four index-aligned lists, so the
    /// matching loop runs after the reader is disposed.
    /// </summary>
    public static int IsMeet(DBAdapte.DBAdapter db, int type, string ip, string mac)
    {
        List<string> ips = new List<string>();
        List<string> macs = new List<string>();
        List<string> starts = new List<string>();
        List<string> ends = new List<string>();
        using (IDataReader dr = db.ExecuteReader("SELECT IP,Mac,StartTime,EndTime FROM tbIpConfig WHERE type = {0}", type))
        {
            while (dr.Read())
            {
                ips.Add(dr[0].ToString());
                macs.Add(dr[1].ToString());
                starts.Add(dr[2].ToString());
                ends.Add(dr[3].ToString());
            }
        }
        for (int i = 0; i < ips.Count; i++)
        {
            if(!IsInIPList(ip,ips[i]))
                continue;
            string strMac = macs[i];
            // An empty MAC in the row accepts any MAC; otherwise the caller's MAC must be exactly
            // equal, case included.
            if (!String.IsNullOrEmpty(strMac) && mac!=strMac)
                continue;
            if (IsInTime(System.DateTime.Now, starts[i], ends[i]))
            {
                return 1;
            }
        }
        return 0;
    }
    /// <summary>
    /// An empty configured IP matches every address; otherwise only an exact string match counts.
    /// </summary>
    private static bool IsInIPList(string ip, string cfg)
    {
        if(string.IsNullOrEmpty(cfg))
            return true;
        return ip == cfg;
    }
    /// <summary>
    /// Checks the window [start, end). A value without a dash is an hour: start 8 and end 18 accept
    /// 8:00 through 17:59 and reject 18:00. A value with a dash is parsed as a date-time. An empty
    /// bound is open, and any parse failure lands in the catch and returns true.
    /// </summary>
    private static bool IsInTime(DateTime tm, string strStartTime, string strEndTime)
    {
        try
        {
            if (!String.IsNullOrEmpty(strStartTime))
            {
                if (strStartTime.IndexOf('-') < 0)
                {
                    if (tm.Hour < int.Parse(strStartTime))
                        return false;
                }
                else
                {
                    if (tm < DateTime.Parse(strStartTime))
                        return false;
                }
            }
            if (!String.IsNullOrEmpty(strEndTime))
            {
                if (strEndTime.IndexOf('-') < 0)
                {
                    if (!(tm.Hour < int.Parse(strEndTime)))
                        return false;
                }
                else
                {
                    if (tm >= DateTime.Parse(strEndTime))
                        return false;
                }
            }
        }
        catch
        {
        }
        return true;
    }
    /// <summary>
    /// A user with no rows is not restricted and gets true; once any row exists, only an exact
    /// match on the IP column gives true.
    /// </summary>
    public static bool IsPrivAddress(DBAdapte.DBAdapter db, string usernum, string ip, string mac)
    {
        bool isMeet = false;
        bool isUsed = false;
        using (IDataReader dr = db.ExecuteReader("SELECT IP, ADDRESS, USERNUM, ID FROM unify_priv_address WHERE usernum = {0} ", usernum))
        {
            while (dr.Read())
            {
                isUsed = true;
                if (ip == dr[0].ToString())
                {
                    isMeet = true;
                    break;
                }
            }
        }
        if (isUsed)
        {
            return isMeet;
        }
        else
        {
            return true;
        }
    }
    public static bool IsMeetOrigin(DBAdapte.DBAdapter db, int type, string origin)
    {
        using (IDataReader dr = db.ExecuteReader("SELECT IP FROM tbIpConfig WHERE type = {0}", type))
        {
            Uri uri;
            while (dr.Read())
            {
                // An origin that is not an absolute URI never matches. Otherwise its host, without
                // scheme or port, must equal the stored IP text exactly.
                if (Uri.TryCreate(origin, UriKind.Absolute, out uri) && uri.Host == dr[0].ToString())
                {
                    return true;
                }
            }
        }
        return false;
    }
}
