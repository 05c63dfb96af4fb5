/*
 * Rewrites the host of a configured http or https URL into a tenant host built from a subdomain
 * label. ParseHostPatterns turns a list of "host=pattern" pairs into a map, and Apply looks up the
 * URL's host in that map and puts the normalised label in place of the {domain} placeholder,
 * keeping the scheme, user info, port, path, query and fragment. Input that Apply cannot handle
 * returns the configured URL as given. FormatTrace builds a log line that says whether the URL
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace IncidentReporter.DAL.Helpers {
  public static class SubDomainUrlHelper {
    private const string DomainPlaceholder = "{domain}";
    public static Dictionary<string, string> ParseHostPatterns(
      string configuredPatterns) {
      Dictionary<string, string> patterns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      if (string.IsNullOrWhiteSpace(configuredPatterns))
        return patterns;
      // Pairs may be separated by ';' or ','. Pairs with no '=' after the first character, an
      // empty host, or a pattern without {domain} are skipped, and a later pair for the same host
      // replaces an earlier one.
      foreach (string item in configuredPatterns.Split(";,".ToCharArray())) {
        if (!string.IsNullOrWhiteSpace(item)) {
          int separatorIndex = item.IndexOf('=');
          if (separatorIndex > 0) {
            string host = item.Substring(0, separatorIndex).Trim().Trim('.');
            string pattern = item.Substring(separatorIndex + 1).Trim();
            if (host.Length != 0 && pattern.IndexOf(DomainPlaceholder, StringComparison.OrdinalIgnoreCase) >= 0)
              patterns[host] = pattern;
          }
        }
      }
      return patterns;
    }
    public static string Apply(
      string configuredUrl,
      string subDomain,
      IDictionary<string, string> hostPatterns) {
      // Every early return gives back configuredUrl exactly as passed in, without trimming.
      if (string.IsNullOrWhiteSpace(configuredUrl) || string.IsNullOrWhiteSpace(subDomain) || (hostPatterns == null || hostPatterns.Count == 0))
        return configuredUrl;
      string label = SubDomainUrlHelper.NormaliseSubDomain(subDomain);
      if (label.Length == 0)
        return configuredUrl;
      string url = configuredUrl.Trim();
      if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        return configuredUrl;
      int hostStart = url.IndexOf("//", StringComparison.Ordinal) + 2;
      if (hostStart < 2 || hostStart >= url.Length)
        return configuredUrl;
      int hostEnd = url.Length;
      // The authority ends at the first '/', '?' or '#' after "//", or at the end of the string.
      for (int index = hostStart; index < url.Length; ++index) {
        char ch = url[index];
        if (ch == '/' || ch == '?' || ch == '#') {
          hostEnd = index;
          break;
        }
      }
      string authority = url.Substring(hostStart, hostEnd - hostStart);
      if (authority.Length == 0)
        return configuredUrl;
      // User info is kept with its trailing '@' so it can be put back unchanged.
      int atIndex = authority.LastIndexOf('@');
      string userInfo = atIndex >= 0 ? authority.Substring(0, atIndex + 1) : string.Empty;
      string hostAndPort = atIndex >= 0 ? authority.Substring(atIndex + 1) : authority;
      int colonIndex = hostAndPort.LastIndexOf(':');
      string port = colonIndex >= 0 ? hostAndPort.Substring(colonIndex) : string.Empty;
      string hostHeader = colonIndex >= 0 ? hostAndPort.Substring(0, colonIndex) : hostAndPort;
      // The lookup uses the comparer of the dictionary passed in. Maps from ParseHostPatterns
      // ignore case.
      if (hostHeader.Length == 0 || !hostPatterns.TryGetValue(hostHeader, out string tenantPattern))
        return configuredUrl;
      string subDomainPattern = SubDomainUrlHelper.ReplacePlaceholder(tenantPattern, label);
      return url.Substring(0, hostStart) + userInfo + subDomainPattern + port + url.Substring(hostEnd);
    }
    private static string ReplacePlaceholder(string tenantPattern, string label) {
      int placeholderIndex = tenantPattern.IndexOf(DomainPlaceholder, StringComparison.OrdinalIgnoreCase);
      if (placeholderIndex >= 0)
        return tenantPattern.Substring(0, placeholderIndex) + label + tenantPattern.Substring(placeholderIndex + DomainPlaceholder.Length);
      return tenantPattern;
    }
    /// <summary>
    /// Keeps the first dot-separated label in lowercase, so "Acme.example.org" becomes "acme". A
    /// label that starts or ends with '-' or holds any character other than a letter, digit or '-'
    /// gives an empty string, and Apply then leaves the URL unchanged.
    /// </summary>
    private static string NormaliseSubDomain(string subDomain) {
      string label = subDomain.Trim().Trim('.').ToLowerInvariant();
      int dotIndex = label.IndexOf('.');
      if (dotIndex > 0)
        label = label.Substring(0, dotIndex);
      if (label.Length == 0 || label[0] == '-' || (label[label.Length - 1] == '-' || !label.All<char>(c => char.IsLetterOrDigit(c) || c == '-')))
        return string.Empty;
      return label;
    }
    public static string FormatTrace(
      string source,
      string configKey,
      long? organisationId,
      string subDomain,
      string configuredUrl,
      string result) {
      // The comparison is ordinal, so the outcome is "unchanged" only when Apply returned the same
      // text.
      string outcome = string.Equals(configuredUrl, result, StringComparison.Ordinal) ? "unchanged" : "rewritten";
      // A null or non-positive organisation id is logged as "NONE".
      string organisation = organisationId.HasValue && organisationId.Value > 0L ? organisationId.Value.ToString(CultureInfo.InvariantCulture) : "NONE";
      string sub = string.IsNullOrWhiteSpace(subDomain) ? "-" : subDomain;
      return string.Format(CultureInfo.InvariantCulture, "PortalLink {0} key={1} org={2} sub={3} {4} | {5} -> {6}", source, configKey, organisation, sub, outcome, configuredUrl, result);
    }
  }
}
