/*
 * Provides shared static helpers for mail processing that read session state held by LocalData.
 * GetTemplate picks a message template from recipient and sender rules, and KeywordReplace counts
 * keyword hits and wraps them in links. Other helpers cover sensitive-pattern checks, an exclusion
 * test, a directory lookup of one mail attribute, and the outgoing web proxy. Each shared
 * collection is read or changed only while holding its SyncRoot lock, so callers on several
 * threads see consistent counts and mappings.
 */
using System;
using System.Collections;
using System.Net;
using System.DirectoryServices;
using System.Text;
using System.Text.RegularExpressions;

namespace DraviVex.Core.Data
{
    public sealed class DataUtil
    {
        /// <summary>
        /// One generator shared by all callers; Random is not thread-safe, so GetTemplate locks on
        /// it before drawing.
        /// </summary>
        private static Random rnd=new Random();

        public static MessageTemplate GetTemplate(string fromMail, string toMail)
        {
            MessageTemplate template = null;
            string fromDomain = GetDomain(fromMail);
            string toDomain = GetDomain(toMail);
            string templateName = null;

            // The three rule tables are always locked in this order, exclusions then recipients
            // then senders, with templates locked innermost.
            lock (LocalData.Session.sessionData.toExcludeList.SyncRoot)
            {
                lock (LocalData.Session.sessionData.toList.SyncRoot)
                {
                    lock (LocalData.Session.sessionData.fromList.SyncRoot)
                    {
                        // An excluded recipient address or domain blocks every rule, so no
                        // template is returned. The recipient address is matched exactly as given,
                        // without lowercasing.
                        if (!LocalData.Session.sessionData.toExcludeList.Contains(toMail) && !LocalData.Session.sessionData.toExcludeList.Contains(toDomain))
                        {
                            // Rules are tried from most to least specific: recipient address,
                            // recipient domain, sender address, sender domain. The first hit wins.
                            if (LocalData.Session.sessionData.toList.ContainsKey(toMail))
                            {
                                templateName = LocalData.Session.sessionData.toList[toMail].ToString();
                            }
                            else if (LocalData.Session.sessionData.toList.ContainsKey(toDomain))
                            {
                                templateName = LocalData.Session.sessionData.toList[toDomain].ToString();
                            }
                            else if (LocalData.Session.sessionData.fromList.ContainsKey(fromMail))
                            {
                                templateName = LocalData.Session.sessionData.fromList[fromMail].ToString();
                            }
                            else if (LocalData.Session.sessionData.fromList.ContainsKey(fromDomain))
                            {
                                templateName = LocalData.Session.sessionData.fromList[fromDomain].ToString();
                            }
                        }
                        if (templateName != null)
                        {
                        	// A comma at index 0 does not count. "a,b" splits to ["a","b"], and
                        	// rnd.Next(2) yields 0 or 1. The parts are not trimmed, so "a, b"
                        	// looks up " b".
                        	if (templateName.IndexOf(',')>0)
                            {
                                string[] nameArray;
                                // multiple templates mapped to this rule
                                // pick one by random
                                nameArray = templateName.Split(',');
                                lock(rnd)
                                {
                                    int idx=rnd.Next(nameArray.Length);
                                    templateName=nameArray[idx];
                                }
                            }
                            lock (LocalData.Session.sessionData.templates.SyncRoot)
                            {
                                // The result is null when the chosen name has no entry in
                                // templates.
                                template = (MessageTemplate) LocalData.Session.sessionData.templates[templateName];
                            }
                        }
                    }
                }
            }
            return template;
         }

        /// <summary>
        /// Returns the input unchanged when it is longer than keywordLimit. Otherwise each keyword
        /// of the company is counted, its usage totals are updated, and any keyword with a link is
        /// wrapped in an anchor.
        /// </summary>
        public static string KeywordReplace(string htmlMailData, string companyID)
        {
            string matchWord;
            string mailData = htmlMailData;
            int count;
            int keywordCount;
            Regex matcher;

            // only replace if we're under the limit
            if (mailData.Length <= LocalData.SessionSettings.keywordLimit)
            {
                lock (LocalData.Session.sessionData.keywords.SyncRoot)
                {
                    // Each entry maps a keyword key to an attribute array. Index 0 is the
                    // usage-tally key and index 2 is the link target.
                    foreach (DictionaryEntry de in (Hashtable) LocalData.Session.sessionData.keywords[companyID])
                    {
                        object[] keywordAttributes = (object[]) de.Value;
                        count = 0;
                        lock (LocalData.Session.sessionData.keywordWords.SyncRoot)
                        {
                            if (LocalData.Session.sessionData.keywordWords.ContainsKey(de.Key.ToString()))
                            {
                                matchWord = LocalData.Session.sessionData.keywordWords[de.Key.ToString()].ToString();
                                // matchWord is the keyword as LocalData escaped it for a
                                // pattern, so regex metacharacters in it match themselves.
                                matcher = new Regex(@"\b" + matchWord + @"\b", (RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled));
                                // Counts are taken from the original text, not from mailData, so
                                // links inserted for earlier keywords do not change later counts.
                                count = matcher.Matches(htmlMailData).Count;
                                lock (LocalData.Session.sessionData.keywordUsage.SyncRoot)
                                {
                                    keywordCount = count;
                                    if (LocalData.Session.sessionData.keywordUsage[keywordAttributes[0].ToString()] != null)
                                    {
                                        // Usage is cumulative across messages. A stored 3 plus 2
                                        // new matches writes back 5.
                                        keywordCount = Convert.ToInt32(LocalData.Session.sessionData.keywordUsage[keywordAttributes[0].ToString()]) + keywordCount;
                                    }
                                    LocalData.Session.sessionData.keywordUsage[keywordAttributes[0].ToString()] = keywordCount;
                                }
                                LocalData.Session.sessionReport.keywordsFound = LocalData.Session.sessionReport.keywordsFound + count;
                                matcher = null;
                            }//end-if map word
                        }

                        // Only keywords actually found get the rewrite, which skips the replace
                        // pass for absent words.
                        if (count > 0)
                        {
                            lock (LocalData.Session.sessionData.keywordsRegex.SyncRoot)
                            {
                                if (LocalData.Session.sessionData.keywordsRegex.Contains(de.Key.ToString()))
                                {
                                    // This precompiled pattern is separate from the counting one
                                    // and must define the named groups pretext and keyword used in
                                    // the replacement below.
                                    matcher = (Regex) LocalData.Session.sessionData.keywordsRegex[de.Key.ToString()];
                                    // With no link target at index 2, the keyword is counted but
                                    // the text is left as it is.
                                    if (keywordAttributes[2] != null)
                                    {
                                        // "${pretext}" matches the pre match text that must be included in the update
                                        // the link surrounds the keyword
                                        mailData = matcher.Replace(mailData, "${pretext}<a href=\"" + keywordAttributes[2] + "\">${keyword}</a>");
                                    }
                                    matcher = null;
                                }
                            }
                        }
                    }
                }
            }
            return mailData;
        }
        /// <summary>
        /// Finds the directory entry whose mail attribute equals the address and returns the first
        /// value of the named attribute.
        /// </summary>
        public static string GetADField(string fieldName, string emailAddress) 
        { 
            string fieldValue =""; 
            using (DirectoryEntry entry = new DirectoryEntry (LocalData.SessionSettings.adServer))
            using (DirectorySearcher adSearch = new DirectorySearcher (entry))
            {
                // The address is escaped before it goes into the filter, so characters such as '*'
                // or ')' cannot change the query.
                adSearch.Filter = "(mail="+ EscapeLdapFilterValue(emailAddress) + ")"; 
                adSearch.PropertiesToLoad.Add(fieldName); 
                SearchResult results = adSearch.FindOne(); 
                fieldValue = results.Properties[fieldName][0].ToString();  
            }

            return fieldValue; 
        }

        /// <summary>
        /// Replaces each LDAP filter special character with a backslash and two hex digits. For
        /// example, "a*b" becomes "a\2ab". A null input returns null.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
            {
                return null;
            }
            StringBuilder escaped = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': escaped.Append(@"\5c"); break;
                    case '*': escaped.Append(@"\2a"); break;
                    case '(': escaped.Append(@"\28"); break;
                    case ')': escaped.Append(@"\29"); break;
                    case '\0': escaped.Append(@"\00"); break;
                    default: escaped.Append(ch); break;
                }
            }
            return escaped.ToString();
        }

        /*
         * takes an address and strips out the front half, returns the domain
         */
        public static string GetDomain(string address)
        {
            string domain = address;
            // lookup domain
            if (address.IndexOf("@") >= 0)
            {
                domain = address.Substring(address.IndexOf("@") + 1);
            }
            return domain;
        }

		/*
		 * return False if no sensitive items found
		 */
        public static bool ContainsSensyWords(string mailData)
        {
            // A null or blank pattern means no sensitive matching is configured, so the answer is
            // false. The pattern is compiled anew on each call.
            if (LocalData.Session.sessionData.sensyRegex != null && LocalData.Session.sessionData.sensyRegex.Trim() != "")
            {
                Regex matcher = new Regex(LocalData.Session.sessionData.sensyRegex);
                Match skipCode = matcher.Match(mailData);
                return skipCode.Success;
            }
            return false;
        }
		/*
		 * returns the sensitive items found, null if no pattern is set
		 */
		public static MatchCollection GetSensyWords(string mailData)
		{
			MatchCollection mc = null;
			// Callers must tell null (no pattern configured) apart from an empty collection (a
			// pattern with no matches).
			if (LocalData.Session.sessionData.sensyRegex != null && LocalData.Session.sessionData.sensyRegex.Trim() != "")
			{
				Regex matcher = new Regex(LocalData.Session.sessionData.sensyRegex);
				mc = matcher.Matches(mailData);
			}
			return mc;
		}

        /// <summary>
        /// Both the full address and its domain are lowercased before lookup, so list entries only
        /// match if they are stored in lowercase.
        /// </summary>
        public static bool SensiExclude(string address)
        {
            lock (LocalData.Session.sessionData.sensyExclusionList.SyncRoot)
            {
                if (LocalData.Session.sessionData.sensyExclusionList.Contains(address.ToLower()))
                {
                    return true;
                }
                else if (LocalData.Session.sessionData.sensyExclusionList.Contains(DataUtil.GetDomain(address.ToLower())))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        public static WebProxy GetProxy()
        {
            // Starts from the system default proxy and changes it only when a non-blank
            // connectionProxy is set.
            WebProxy proxyObject = WebProxy.GetDefaultProxy();
            if (LocalData.SessionSettings.connectionProxy != null)
            {
                if (LocalData.SessionSettings.connectionProxy.Trim() != "")
                {
                    // "host:8080" gives host and port 8080, while "host" alone keeps port 80. A
                    // non-numeric port makes Convert.ToInt32 throw.
                    string[] proxyFields = LocalData.SessionSettings.connectionProxy.Split(':');
                    int proxyPort =80;
                    string proxyServer = proxyFields[0].Trim();
                    if (proxyFields.Length >1)
                    {
                        proxyPort = Convert.ToInt32(proxyFields[1].Trim());
                    }
                    // The proxy address always uses the http scheme.
                    proxyObject.Address = new Uri("http://"+proxyServer +":" +proxyPort);
                    if (LocalData.SessionSettings.connectionProxyUser != null)
                    {
                        if (LocalData.SessionSettings.connectionProxyUser != "")
                        {
                            // Credentials are set only for a non-empty user name. The password and
                            // domain are passed as stored.
                            proxyObject.Credentials = new NetworkCredential (LocalData.SessionSettings.connectionProxyUser, LocalData.SessionSettings.connectionProxyPwd, LocalData.SessionSettings.connectionProxyDomain);
                        }       
                    }
                }
            }//end-if connectionProxy
            return proxyObject;
        } //end-method GetProxy

    }
}
