/*
 * Validates an array of notification entries stored under PayloadKey in a checks JSON object, then
 * turns each entry's listed recipients into the ones that may receive a message. Parse reads the
 * array and checks each entry in order: its SourceSectionId must name a section anywhere in the
 * Sections tree, and its trigger, channel, template id and recipient list must be valid; it stops
 * at the first error. ForTrigger picks the parsed entries for one trigger. ResolveRecipients
 * accepts a recipient only when its email or phone number appears among the values of the entry's
 * source section, skipping repeats and anything past a cap, and returns the rejected ones in
 * masked form. RemoveFromChecks deletes the payload key from the checks object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Helpers {
  public static class NonTelmevoUserNotificationHelper {
    public const string PayloadKey = "NonTelmevoUserNotifications";
    public const string ChannelEmail = "Email";
    public const string ChannelWhatsapp = "Whatsapp";
    public const string ChannelSms = "Sms";
    public const int DefaultMaxEntries = 10;
    public const int DefaultMaxRecipients = 50;
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);
    private static readonly string[] SupportedChannels = new string[] {
      "Email",
      "Whatsapp",
      "Sms"
    };
    /// <summary>
    /// Needs exactly one '@', no whitespace, and a dot somewhere after the '@'. A match that
    /// exceeds RegexTimeout throws RegexMatchTimeoutException.
    /// </summary>
    private static readonly Regex EmailRegex = new Regex("^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant, RegexTimeout);
    private const int MinPhoneDigits = 6;
    private const int MaxPhoneDigits = 15;
    /// <summary>
    /// The masking lengths work together: for a 12-digit number "123456789012", Mask keeps 2
    /// leading and 4 trailing digits and stars the other 12 - 6 = 6, giving "12******9012".
    /// </summary>
    private const int MaskPrefixLength = 2;
    private const int MaskSuffixLength = 4;
    private const int MaskVisibleDigits = 6;
    /// <summary>
    /// A missing or null payload key, or checks that is not a JObject, gives an empty result with
    /// no Error. When an entry fails, Entries already holds the entries before it, so callers must
    /// check Error before using Entries.
    /// </summary>
    public static ParseResult Parse(JToken checks, int maxEntries = DefaultMaxEntries) {
      ParseResult result = new ParseResult();
      JToken token = (checks as JObject)?[NonTelmevoUserNotificationHelper.PayloadKey];
      if (token == null || token.Type == JTokenType.Null)
        return result;
      JArray entries = token as JArray;
      if (entries == null) {
        result.Error = NonTelmevoUserNotificationHelper.PayloadKey + " must be an array.";
        return result;
      }
      if (entries.Count > maxEntries) {
        result.Error = string.Format("{0} can hold at most {1} entries.", NonTelmevoUserNotificationHelper.PayloadKey, maxEntries);
        return result;
      }
      // Ids come from every section, nested SubSections included, trimmed and with blanks left
      // out. If checks has no Sections array the set is empty and every entry fails the
      // SourceSectionId check.
      HashSet<string> sectionIds = new HashSet<string>(NonTelmevoUserNotificationHelper.FlattenSections(checks["Sections"] as JArray).Select<JObject, string>(new Func<JObject, string>(NonTelmevoUserNotificationHelper.GetSectionId)).Where<string>(id => !string.IsNullOrWhiteSpace(id)));
      for (int index = 0; index < entries.Count; ++index) {
        NonTelmevoUserNotificationHelper.EntryParseResult entryParseResult = NonTelmevoUserNotificationHelper.ParseEntry(entries[index], index, sectionIds);
        if (entryParseResult.Error != null) {
          result.Error = entryParseResult.Error;
          return result;
        }
        result.Entries.Add(entryParseResult.Entry);
      }
      return result;
    }
    /// <summary>
    /// Each check returns as soon as it fails, so an error reports only the first problem in the
    /// entry.
    /// </summary>
    private static NonTelmevoUserNotificationHelper.EntryParseResult ParseEntry(JToken token, int index, HashSet<string> sectionIds) {
      // The prefix names the key and index in each error, such as
      // "NonTelmevoUserNotifications[2].Trigger is required.".
      string prefix = string.Format("{0}[{1}]", NonTelmevoUserNotificationHelper.PayloadKey, index);
      JObject parent = token as JObject;
      if (parent == null)
        return new NonTelmevoUserNotificationHelper.EntryParseResult() { Error = prefix + " must be an object." };
      string sourceSectionId = NonTelmevoUserNotificationHelper.AsText(parent["SourceSectionId"]);
      if (string.IsNullOrWhiteSpace(sourceSectionId))
        return new NonTelmevoUserNotificationHelper.EntryParseResult() { Error = prefix + ".SourceSectionId is required." };
      if (!sectionIds.Contains(sourceSectionId))
        return new NonTelmevoUserNotificationHelper.EntryParseResult() { Error = prefix + ".SourceSectionId " + sourceSectionId + " is not a section of this record." };
      string trigger = NonTelmevoUserNotificationHelper.AsText(parent["Trigger"]);
      if (string.IsNullOrWhiteSpace(trigger))
        return new NonTelmevoUserNotificationHelper.EntryParseResult() { Error = prefix + ".Trigger is required." };
      // NormaliseChannel returns the canonical spelling, so "sms" is stored as "Sms", and
      // ResolveRecipients can compare against "Email" exactly.
      string notificationChannel = NonTelmevoUserNotificationHelper.NormaliseChannel(NonTelmevoUserNotificationHelper.AsText(parent["NotificationChannel"]));
      if (notificationChannel == null)
        return new NonTelmevoUserNotificationHelper.EntryParseResult() { Error = prefix + ".NotificationChannel must be one of " + string.Join(", ", NonTelmevoUserNotificationHelper.SupportedChannels) + "." };
      int templateId;
      // AsText makes a JSON integer and a numeric string both parse. Zero and negative ids are
      // rejected.
      if (!int.TryParse(NonTelmevoUserNotificationHelper.AsText(parent["TemplateId"]), out templateId) || templateId <= 0)
        return new NonTelmevoUserNotificationHelper.EntryParseResult() { Error = prefix + ".TemplateId must be a positive integer." };
      // A missing Recipients key fails here, since null is not a JArray. An empty array is
      // accepted.
      NonTelmevoUserNotificationHelper.RecipientParseResult recipientParseResult = NonTelmevoUserNotificationHelper.ParseRecipients(parent["Recipients"], prefix);
      if (recipientParseResult.Error != null)
        return new NonTelmevoUserNotificationHelper.EntryParseResult() { Error = recipientParseResult.Error };
      NonTelmevoUserNotificationDto nonTelmevoUserNotificationDto = new NonTelmevoUserNotificationDto()
      {
        SourceSectionId = sourceSectionId,
        Trigger = trigger.Trim(),
        NotificationChannel = notificationChannel,
        TemplateId = templateId,
        Recipients = recipientParseResult.Recipients
      };
      return new NonTelmevoUserNotificationHelper.EntryParseResult()
      {
        Entry = nonTelmevoUserNotificationDto
      };
    }

    private static NonTelmevoUserNotificationHelper.RecipientParseResult ParseRecipients(
      JToken token,
      string prefix)
    {
      NonTelmevoUserNotificationHelper.RecipientParseResult recipientParseResult = new NonTelmevoUserNotificationHelper.RecipientParseResult();
      if (!(token is JArray recipients))
      {
        recipientParseResult.Error = prefix + ".Recipients must be an array.";
        return recipientParseResult;
      }
      using (IEnumerator<JToken> enumerator = recipients.GetEnumerator())
      {
        while (enumerator.MoveNext())
        {
          if (!(enumerator.Current is JObject parent))
          {
            recipientParseResult.Error = prefix + ".Recipients must hold objects.";
            return recipientParseResult;
          }
          // Recipient fields are only trimmed here and not validated; address checks wait for
          // ResolveRecipients. Non-scalar values become null through AsText.
          recipientParseResult.Recipients.Add(new NonTelmevoUserNotificationRecipientDto()
          {
            Name = NonTelmevoUserNotificationHelper.AsText(parent["Name"])?.Trim(),
            Address = NonTelmevoUserNotificationHelper.AsText(parent["Address"])?.Trim(),
            Number = NonTelmevoUserNotificationHelper.AsText(parent["Number"])?.Trim()
          });
        }
      }
      return recipientParseResult;
    }
    /// <summary>
    /// Does nothing when checks is not a JObject or has no such key.
    /// </summary>
    public static void RemoveFromChecks(JToken checks) {
      (checks as JObject)?.Remove(NonTelmevoUserNotificationHelper.PayloadKey);
    }
    public static List<NonTelmevoUserNotificationDto> ForTrigger(
      IEnumerable<NonTelmevoUserNotificationDto> entries,
      string trigger)
    {
      if (entries == null || string.IsNullOrWhiteSpace(trigger))
        return new List<NonTelmevoUserNotificationDto>();
      string normalisedTrigger = trigger.Trim();
      // The match ignores case, and entries with a null Trigger never match.
      return entries.Where<NonTelmevoUserNotificationDto>(entry => string.Equals(entry.Trigger, normalisedTrigger, StringComparison.OrdinalIgnoreCase)).ToList<NonTelmevoUserNotificationDto>();
    }
    public static RecipientResolutionResult ResolveRecipients(
      NonTelmevoUserNotificationDto entry,
      JToken checks,
      int maxRecipients)
    {
      RecipientResolutionResult recipientResolutionResult = new RecipientResolutionResult();
      if (entry?.Recipients == null || entry.Recipients.Count == 0)
        return recipientResolutionResult;
      // The source section is the first one with a matching id, found depth-first with each parent
      // before its SubSections. If none is found the allowed lists stay empty and every recipient
      // with an address is dropped in masked form.
      JObject source = NonTelmevoUserNotificationHelper.FlattenSections((checks as JObject)?["Sections"] as JArray).FirstOrDefault<JObject>(s => NonTelmevoUserNotificationHelper.GetSectionId(s) == entry.SourceSectionId);
      List<string> sectionValues = source == null ? new List<string>() : NonTelmevoUserNotificationHelper.CollectSectionValues(source);
      // Whatsapp and Sms both go down the phone-number path.
      bool isEmail = entry.NotificationChannel == "Email";
      // Only section values that pass NormaliseEmail count, and they are lowercased to match the
      // normalised recipient key.
      HashSet<string> allowedEmails = new HashSet<string>(sectionValues.Select<string, string>(new Func<string, string>(NonTelmevoUserNotificationHelper.NormaliseEmail)).Where<string>(v => v != null));
      // Each section value is cut down to its digits, and only results with at least six digits
      // are kept; for example "Tel: 012-345 678" becomes "012345678".
      List<string> allowedNumbers = sectionValues.Select<string, string>(new Func<string, string>(NonTelmevoUserNotificationHelper.DigitsOnly)).Where<string>(v => v.Length >= MinPhoneDigits).Distinct<string>().ToList<string>();
      HashSet<string> seen = new HashSet<string>();
      // A negative cap counts as zero, so every in-section recipient is then dropped in masked
      // form.
      int cap = Math.Max(maxRecipients, 0);
      foreach (NonTelmevoUserNotificationRecipientDto recipient in entry.Recipients)
      {
        // The count of accepted recipients so far is passed in, so once it reaches the cap every
        // later in-section recipient is dropped.
        NonTelmevoUserNotificationHelper.RecipientResolution recipientResolution = NonTelmevoUserNotificationHelper.ResolveRecipient(recipient, isEmail, allowedEmails, allowedNumbers, seen, recipientResolutionResult.Recipients.Count, cap);
        if (recipientResolution.DroppedMasked != null)
          recipientResolutionResult.DroppedMasked.Add(recipientResolution.DroppedMasked);
        else if (recipientResolution.Recipient != null)
          recipientResolutionResult.Recipients.Add(recipientResolution.Recipient);
      }
      return recipientResolutionResult;
    }
    private static NonTelmevoUserNotificationHelper.RecipientResolution ResolveRecipient(
      NonTelmevoUserNotificationRecipientDto recipient,
      bool isEmail,
      HashSet<string> allowedEmails,
      List<string> allowedNumbers,
      HashSet<string> seen,
      int resolvedCount,
      int cap)
    {
      // For phone channels Number is used first, with Address as a fallback only when it has no
      // '@'.
      string phone = isEmail ? null : NonTelmevoUserNotificationHelper.PickPhone(recipient);
      string address = isEmail ? recipient.Address : phone;
      // A recipient with no usable address produces neither a recipient nor a masked entry; it is
      // left out silently.
      if (string.IsNullOrWhiteSpace(address))
        return new NonTelmevoUserNotificationHelper.RecipientResolution();
      string key = isEmail ? NonTelmevoUserNotificationHelper.NormaliseEmail(address) : NonTelmevoUserNotificationHelper.NormalisePhone(address);
      // The checks short-circuit in order. A key outside the section is not added to seen, but a
      // key past the cap is added before the cap test. Duplicates, including repeats of a key that
      // was dropped for the cap, are reported masked as well.
      if (!NonTelmevoUserNotificationHelper.IsInSection(key, isEmail, allowedEmails, allowedNumbers) || !seen.Add(key) || resolvedCount >= cap)
        return new NonTelmevoUserNotificationHelper.RecipientResolution()
        {
          DroppedMasked = NonTelmevoUserNotificationHelper.Mask(address)
        };
      NonTelmevoRecipientDto nonTelmevoRecipientDto = new NonTelmevoRecipientDto()
      {
        Name = string.IsNullOrWhiteSpace(recipient.Name) ? null : recipient.Name,
        Address = isEmail ? address.Trim() : key
      };
      return new NonTelmevoUserNotificationHelper.RecipientResolution()
      {
        Recipient = nonTelmevoRecipientDto
      };
    }
    private static bool IsInSection(
      string address,
      bool isEmail,
      HashSet<string> allowedEmails,
      List<string> allowedNumbers)
    {
      if (address == null)
        return false;
      // A number also matches when it ends with a section value, so key "441234567890" matches
      // section value "1234567890". Any key ending in a six-digit section value therefore matches
      // it.
      if (!isEmail)
        return allowedNumbers.Any<string>(value => address == value || address.EndsWith(value, StringComparison.Ordinal));
      return allowedEmails.Contains(address);
    }
    public static string Mask(string address) {
      if (string.IsNullOrWhiteSpace(address))
        return string.Empty;
      string trimmed = address.Trim();
      int atIndex = trimmed.IndexOf('@');
      if (atIndex >= 0) {
        string local = trimmed.Substring(0, atIndex);
        return (local.Length <= MaskPrefixLength ? local : local.Substring(0, MaskPrefixLength)) + "***" + trimmed.Substring(atIndex);
      }
      string digits = NonTelmevoUserNotificationHelper.DigitsOnly(trimmed);
      // A number with six digits or fewer is starred in full, so no digit is shown.
      if (digits.Length <= MaskVisibleDigits)
        return new string('*', digits.Length);
      return digits.Substring(0, MaskPrefixLength) + new string('*', digits.Length - MaskVisibleDigits) + digits.Substring(digits.Length - MaskSuffixLength);
    }
    public static string NormaliseChannel(string channel) {
      if (string.IsNullOrWhiteSpace(channel))
        return null;
      // Returns null for unknown channels, which ParseEntry reports as an error.
      return NonTelmevoUserNotificationHelper.SupportedChannels.FirstOrDefault<string>(supported => string.Equals(supported, channel.Trim(), StringComparison.OrdinalIgnoreCase));
    }
    private static string PickPhone(
      NonTelmevoUserNotificationRecipientDto recipient) {
      if (!string.IsNullOrWhiteSpace(recipient.Number))
        return recipient.Number;
      // An Address containing '@' is treated as an email, not a phone number.
      if (string.IsNullOrWhiteSpace(recipient.Address) || recipient.Address.Contains("@"))
        return null;
      return recipient.Address;
    }
    private static string NormaliseEmail(string value) {
      if (string.IsNullOrWhiteSpace(value))
        return null;
      string input = value.Trim().ToLowerInvariant();
      // Returns null for values that fail the pattern, and IsInSection never matches null.
      return !NonTelmevoUserNotificationHelper.EmailRegex.IsMatch(input) ? null : input;
    }
    /// <summary>
    /// Removes one leading '+' and all spaces, hyphens and parentheses, then requires 6 to 15
    /// digits. "+44 (20) 1234-5678" becomes "442012345678", while any other character, such as '.',
    /// gives null.
    /// </summary>
    private static string NormalisePhone(string value) {
      if (string.IsNullOrWhiteSpace(value))
        return null;
      string trimmed = value.Trim();
      if (trimmed.StartsWith("+"))
        trimmed = trimmed.Substring(1);
      string digits = Regex.Replace(trimmed, "[\\s\\-()]", string.Empty, RegexOptions.None, NonTelmevoUserNotificationHelper.RegexTimeout);
      return digits.Length < MinPhoneDigits || digits.Length > MaxPhoneDigits || !digits.All<char>(new Func<char, bool>(char.IsDigit)) ? null : digits;
    }
    private static string DigitsOnly(string value) {
      if (string.IsNullOrEmpty(value))
        return string.Empty;
      return new string(value.Where<char>(new Func<char, bool>(char.IsDigit)).ToArray<char>());
    }
    /// <summary>
    /// Items that are not objects are skipped, and their SubSections are not visited.
    /// </summary>
    private static IEnumerable<JObject> FlattenSections(
      JArray sections) {
      if (sections != null)
      {
        foreach (var section in sections.OfType<JObject>())
        {
          yield return section;
          foreach (JObject child in NonTelmevoUserNotificationHelper.FlattenSections(section["SubSections"] as JArray))
            yield return child;
        }
      }
    }
    private static string GetSectionId(JObject section) {
      return NonTelmevoUserNotificationHelper.AsText(section?["SectionId"])?.Trim();
    }
    /// <summary>
    /// Values are gathered from three places: each Checks[].Value, each RepeatableValues[].Values,
    /// and TableConfig.Rows.
    /// </summary>
    private static List<string> CollectSectionValues(JObject section) {
      List<string> values = new List<string>();
      IEnumerable<JObject> checks = (section["Checks"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();
      foreach (JObject check in checks)
        NonTelmevoUserNotificationHelper.CollectLeafValues(check["Value"], values);
      IEnumerable<JObject> repeatables = (section["RepeatableValues"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();
      foreach (JObject repeatable in repeatables)
        NonTelmevoUserNotificationHelper.CollectLeafValues(repeatable["Values"], values);
      JToken rows = section["TableConfig"]?["Rows"];
      NonTelmevoUserNotificationHelper.CollectLeafValues(rows, values);
      return values;
    }
    private static void CollectLeafValues(JToken token, List<string> values) {
      if (token == null)
        return;
      switch (token.Type) {
        case JTokenType.Object:
        case JTokenType.Array:
          foreach (JToken current in token.Children())
            NonTelmevoUserNotificationHelper.CollectLeafValues((current is JProperty property ? property.Value : null) ?? current, values);
          break;
        // Only string and integer leaves are collected. Floats, booleans and other token types are
        // ignored, as are values that are blank after trimming.
        case JTokenType.String:
        case JTokenType.Integer:
          string text = token.ToString().Trim();
          if (text.Length <= 0)
            break;
          values.Add(text);
          break;
      }
    }
    /// <summary>
    /// Null, arrays and objects give null. Any other scalar gives its string form.
    /// </summary>
    private static string AsText(JToken token) {
      if (token == null || token.Type == JTokenType.Null || (token.Type == JTokenType.Array || token.Type == JTokenType.Object))
        return null;
      return token.ToString();
    }
    public sealed class ParseResult {
      public string Error { get; set; }
      public List<NonTelmevoUserNotificationDto> Entries { get; } = new List<NonTelmevoUserNotificationDto>();
    }
    /// <summary>
    /// DroppedMasked lists the rejected addresses in Mask form, in the order they were met.
    /// </summary>
    public sealed class RecipientResolutionResult {
      public List<NonTelmevoRecipientDto> Recipients { get; } = new List<NonTelmevoRecipientDto>();
      public List<string> DroppedMasked { get; } = new List<string>();
    }
    private sealed class EntryParseResult {
      public string Error { get; set; }
      public NonTelmevoUserNotificationDto Entry { get; set; }
    }
    private sealed class RecipientParseResult {
      public string Error { get; set; }
      public List<NonTelmevoUserNotificationRecipientDto> Recipients { get; } = new List<NonTelmevoUserNotificationRecipientDto>();
    }
    /// <summary>
    /// At most one property is set. When both are null, the recipient had no usable address.
    /// </summary>
    private sealed class RecipientResolution {
      public NonTelmevoRecipientDto Recipient { get; set; }
      public string DroppedMasked { get; set; }
    }
  }
}
