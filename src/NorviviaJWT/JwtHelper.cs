/*
 * Issues and checks HS256 JSON Web Tokens that carry a UserInfo under the payload claim "user".
 * Both directions sign with the JwtKey configuration value, which is read again on every call.
 * CreateToken puts the user object into the payload and can add an "exp" claim. CheckUserToken
 * decodes with signature verification, lets the library's validator reject expired tokens, and
 * maps the "user" claim back to UserInfo. Changing JwtKey makes every token issued before the
 * change fail the check.
 */
using System;
using System.Collections.Generic;
using JWT;
using JWT.Algorithms;
using JWT.Serializers;
using Newtonsoft.Json.Linq;

namespace NorviviaJWT
{
    /// <summary>
    /// 登录令牌中的用户信息
    /// </summary>
    public class UserInfo
    {
        public int UserNum { get; set; }
        public string UserID { get; set; }
        public string UserName { get; set; }
        public string DeptID { get; set; }
        public string DeptName { get; set; }
    }

    /// <summary>
    /// IsSuccess stays false and User stays null whenever decoding throws. A valid token without a
    /// user claim gives IsSuccess true with User null.
    /// </summary>
    public class UserCheckResult
    {
        public bool IsSuccess { get; set; }
        public UserInfo User { get; set; }
    }

    /// <summary>
    /// HS256 令牌，密钥取配置 JwtKey
    /// </summary>
    public static class JwtHelper
    {
        private static string Key
        {
            get { return FreeGrid.ConfigHelper.GetConfig("JwtKey"); }
        }

        /// <summary>
        /// 生成令牌；bSetExp 为 true 时 dSeconds 秒后过期
        /// </summary>
        public static string CreateToken(UserInfo user, double dSeconds, bool bSetExp)
        {
            Dictionary<string, object> dictPayload = new Dictionary<string, object>();
            dictPayload["user"] = user;
            // exp is in Unix seconds: dSeconds 3600 makes it the current Unix second plus 3600.
            // Without it the validator never expires the token.
            if (bSetExp) dictPayload["exp"] = DateTimeOffset.UtcNow.AddSeconds(dSeconds).ToUnixTimeSeconds();
            JwtEncoder encoder = new JwtEncoder(new HMACSHA256Algorithm(), new JsonNetSerializer(), new JwtBase64UrlEncoder());
            return encoder.Encode(dictPayload, Key);
        }

        /// <summary>
        /// 校验签名与过期时间，成功时取出用户信息
        /// </summary>
        public static UserCheckResult CheckUserToken(string strToken)
        {
            UserCheckResult ret = new UserCheckResult();
            try
            {
                JsonNetSerializer serializer = new JsonNetSerializer();
                JwtDecoder decoder = new JwtDecoder(serializer, new JwtValidator(serializer, new UtcDateTimeProvider()),
                    new JwtBase64UrlEncoder(), new HMACSHA256Algorithm());
                JObject payload = JObject.Parse(decoder.Decode(strToken, Key, true));
                JToken user = payload["user"];
                // A JSON null user maps to null here instead of going to ToObject.
                ret.User = (user == null || user.Type == JTokenType.Null) ? null : user.ToObject<UserInfo>();
                ret.IsSuccess = true;
            }
            catch (Exception ex)
            {
                SolteTec.Log.Add("CheckUserToken:" + ex.Message);
            }
            return ret;
        }
    }
}
