/*
 * Shared SharePoint connector helpers. They hold the connector settings, set up credentials on a
 * client context, write list item metadata (including managed-metadata terms), run batches of SQL,
 * and encrypt and decrypt short strings with a passphrase. Callers fill a ConnectorSettings and
 * pass it with a ClientContext to SetSharePointCredentials before any query. SetMetadataFields
 * then writes each taxonomy field at once, looking up terms through GetTermIdForTerm, and sends
 * all other fields in one update at the end. EncryptData and DecryptData share one byte layout, so
 * only DecryptData with the same key string can read EncryptData's output.
 */
using Intelledox.Model;
using Intelledox.QAWizard;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using System;
using System.Security;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Collections.Generic;

namespace MicrosoftSharePointConnector
{
    /// <summary>
    /// Only static members; the class keeps no state, so every method works from its arguments
    /// alone.
    /// </summary>
    class ConnectorHelper
    {
        /// <summary>
        /// Settings bag handed between the helpers. String fields start empty rather than null, and
        /// Version starts as "online", so an unset instance takes the SharePoint Online credential
        /// branch.
        /// </summary>
        public class ConnectorSettings
        {
            public bool DebugMode;
            public string SiteUrl = string.Empty;
            public string DocumentLibrary = string.Empty;
            public string List = string.Empty;
            public string listItemId = string.Empty;
            public string Username = string.Empty;
            public string Password = string.Empty;
            public string Domain = string.Empty;
            /// <summary>
            /// Compared case-insensitively with "online"; any other value makes
            /// SetSharePointCredentials choose between Windows and forms authentication based on
            /// Domain.
            /// </summary>
            public string Version = "online";
            public string Folder = string.Empty;
            public string ContentType = string.Empty;
            public bool CreateFolder;
            public string CheckInComment = string.Empty;
            public bool CheckIn;
            public CheckinType SPCheckInType = CheckinType.MinorCheckIn;
            /// <summary>
            /// Keys are matched against a list field's internal name or title; for multi-value
            /// fields the value holds several entries separated by '|'.
            /// </summary>
            public Dictionary<string, string> Metadata = new Dictionary<string, string>();
            /// <summary>
            /// Turned into an LCID in GetTermIdForTerm; an unknown culture name makes
            /// CultureInfo.GetCultureInfo throw there.
            /// </summary>
            public string TermStoreCulture = "en-US";
            /// <summary>
            /// When true, GetTermIdForTerm creates a term whose label is not found instead of
            /// returning an empty id.
            /// </summary>
            public bool CreateMissingTerms;
            public string saveOperation = "insert";
        }

        /// <summary>
        /// Runs the statements in array order on one connection taken from the "ConnectionString"
        /// configuration entry. A null or empty array does nothing. Any exception, including a
        /// missing configuration entry, is caught and dropped, so statements after a failing one
        /// never run and the caller gets no signal.
        /// </summary>
        public static void ExecuteNonQueryCommandText(string[] commandText)
        {
            try
            {
                // Check we have SQL Statements to execute
                if ((commandText != null) && (commandText.Length > 0))
                {
                    // SqlConnection rejects a "provider" keyword, so an OLE DB-style string is
                    // reduced to SQL client keys first.
                    string strconn = CreateSqlConnString(System.Configuration.ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString);

                    System.Data.SqlClient.SqlCommand selectCommand = null;
                    using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(strconn))
                    {
                        conn.Open();
                        selectCommand = new System.Data.SqlClient.SqlCommand();
                        selectCommand.CommandType = System.Data.CommandType.Text;
                        // Applies to each statement separately, not to the whole batch.
                        selectCommand.CommandTimeout = 300; //5 minute time-out
                        selectCommand.Connection = conn;
                        // One command object is reused; only its text changes between statements.
                        foreach (string sqlText in commandText)
                        {
                            //Set the command text (SQL statement)
                            selectCommand.CommandText = sqlText;
                            selectCommand.ExecuteNonQuery();
                        }

                        conn.Close();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the input unchanged when it is null, empty or lacks "provider". Otherwise it
        /// parses the pairs, removes the provider key and rebuilds the string. The test is a
        /// substring match on the whole text, so a value merely containing "provider" also triggers
        /// a rebuild, with Remove doing nothing.
        /// </summary>
        public static string CreateSqlConnString(string connstring)
        {
            var cs = connstring;
            if ((!string.IsNullOrEmpty(connstring)) && (connstring.ToLower().Contains("provider")))
            {
                // normal connstring from .NET 
                var dbcs = new System.Data.Common.DbConnectionStringBuilder
                {
                    ConnectionString = connstring
                };
                dbcs.Remove("provider");
                cs = dbcs.ConnectionString;
            }

            return cs;
        }

        /// <summary>
        /// Picks one of four modes. An empty or whitespace username means anonymous. Version
        /// "online" uses SharePoint Online credentials. Otherwise a non-blank Domain gives Windows
        /// network credentials, and no domain gives forms-based login. It must run before the
        /// context's first ExecuteQuery, since that is when credentials are sent.
        /// </summary>
        public static void SetSharePointCredentials(ClientContext context, ConnectorSettings settings)
        {
            if (string.IsNullOrWhiteSpace(settings.Username))
            {
                context.AuthenticationMode = ClientAuthenticationMode.Anonymous;
            }
            else
            {
                // SharePoint Online
                if (settings.Version.Equals("online", StringComparison.OrdinalIgnoreCase))
                {
                    var securePassword = new SecureString();
                    // SharePointOnlineCredentials takes a SecureString, so the plain password is
                    // copied into one character by character.
                    foreach (char c in settings.Password) securePassword.AppendChar(c);
                    context.AuthenticationMode = ClientAuthenticationMode.Default;
                    context.Credentials = new SharePointOnlineCredentials(settings.Username, securePassword);
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(settings.Domain))
                    {
                        // SharePoint On-Premise
                        context.AuthenticationMode = ClientAuthenticationMode.Default;
                        context.Credentials = new NetworkCredential(settings.Username, settings.Password, settings.Domain);
                    }
                    else
                    {
                        // SharePoint 2013 Form-Based Authentication
                        context.AuthenticationMode = ClientAuthenticationMode.FormsAuthentication;
                        context.FormsAuthenticationLoginInfo = new FormsAuthenticationLoginInfo(settings.Username, settings.Password);
                    }
                }
            }
        }

        /// <summary>
        /// Loads the item's list fields once, then matches each Metadata entry to a field and
        /// writes it according to the field's type. Taxonomy fields are saved to the server one at
        /// a time as they are met. Every other type is gathered by internal name and saved in a
        /// single update after the loop. Names with no matching field are skipped and only logged.
        /// </summary>
        public static void SetMetadataFields(ClientContext context, ListItem item, ConnectorSettings settings, WizardSession wizard)
        {
            // Get the fields supported by the list
            FieldCollection fields = item.ParentList.Fields;
            context.Load(fields);
            context.ExecuteQuery();

            // Standard metadata handling
            var standardMetadata = new Dictionary<string, object>();
            // These flags decide after the loop whether a standard-field save is needed and
            // whether the field schema must be reloaded first.
            var anyStandardMetadata = false;
            var anyEnterpriseMetadata = false;

            // Loop through all fields defined in the settings
            foreach (var field in settings.Metadata)
            {
                // Write message to the log if debug mode is enabled
                var log = "--> Field name '" + field.Key + "'";

                // Identify the field type
                Field listField = null;
                // Enumerating fields works only because of the Load and ExecuteQuery above. The
                // first field whose internal name or title matches wins, so a key equal to one
                // field's title and another's internal name picks whichever comes first.
                foreach (Field f in fields)
                {
                    if (f.InternalName.Equals(field.Key, StringComparison.OrdinalIgnoreCase) || f.Title.Equals(field.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        log = log + " found.";
                        listField = f;
                        break;
                    }
                }

                // If field is not found we write the message in the log
                // else we set the metadata
                if (listField != null)
                {
                    switch (listField.TypeAsString)
                    {
                        case "TaxonomyFieldType":
                            // Enterprise Metadata Field - Single Term
                            anyEnterpriseMetadata = true;
                            log = log + " Taxonomy Field Value='" + field.Value + "'";

                            // We need to find the guid of the term
                            var taxonomyField = context.CastTo<TaxonomyField>(listField);
                            // Returns an empty string when the label is not found and
                            // CreateMissingTerms is off; the value is then written with that empty
                            // term id.
                            var termGuid = GetTermIdForTerm(field.Value, taxonomyField.TermSetId, context, settings, wizard);
                            if (!string.IsNullOrEmpty(termGuid)) log = log + " Term ID='" + termGuid + "'";

                            // Set metadata value
                            var value = new TaxonomyFieldValue();
                            value.Label = field.Value;
                            value.TermGuid = termGuid;
                            value.WssId = -1;
                            taxonomyField.SetFieldValueByValue(item, value);
                            log = log + " metadata value set";
                            // Update and ExecuteQuery send this term value, and any term created
                            // during lookup, to the server before the next field is handled.
                            item.Update();
                            context.Load(item);
                            context.ExecuteQuery();

                            context.Load(fields);
                            context.ExecuteQuery();
                                                        
                            break;
                        case "TaxonomyFieldTypeMulti":
                            // Enterprise Metadata Field - Multi Value
                            anyEnterpriseMetadata = true;
                            log = log + " Taxonomy Multi Field Value(s)='" + field.Value + "'";
                            // "Red||Blue" yields two labels, Red and Blue, because empty entries
                            // are dropped.
                            var fieldValues = field.Value.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                                                                                    
                            // Set metadata for Enterprise 'Managed Metadata Field'
                            var taxonomyFieldMulti = context.CastTo<TaxonomyField>(listField);
                                                        
                            // The index starts at 0 and is bumped before use, so the first label
                            // gets -1, the second -2, and so on.
                            var itemvalue = string.Empty;
                            var index = 0;                            
                            foreach (var termValue in fieldValues)
                            {
                                index = index + 1;

                                // We need to find the guid of the term
                                var termGuidMulti = GetTermIdForTerm(termValue, taxonomyFieldMulti.TermSetId, context, settings, wizard);

                                if (!string.IsNullOrWhiteSpace(itemvalue)) itemvalue = itemvalue + ";#";
                                // For "Red|Blue" with term ids g1 and g2, the loop builds
                                // "-1;#Red|g1" and then "-1;#Red|g1;#-2;#Blue|g2"; the ";#"
                                // separator is added only once the string is non-empty.
                                itemvalue = itemvalue + "-" + index + ";#" + termValue + "|" + termGuidMulti;
                            }
                            
                            // Set metadata value
                            var valueMulti = new TaxonomyFieldValueCollection(context, itemvalue, taxonomyFieldMulti);
                            taxonomyFieldMulti.SetFieldValueByValueCollection(item, valueMulti);
                            log = log + " metadata value set";
                            item.Update();
                            context.Load(item);
                            context.ExecuteQuery();

                            context.Load(fields);
                            context.ExecuteQuery();                                                       
                            break;
                        case "MultiChoice":
                            // Standard Metadata Field - Multiple Options
                            anyStandardMetadata = true;
                            log = log + " MultiChoice Field Value(s)='" + field.Value + "'";
                            // The selected options are stored as a string array, one element per
                            // '|'-separated entry.
                            standardMetadata.Add(listField.InternalName, field.Value.Split(new [] { '|' }, StringSplitOptions.RemoveEmptyEntries));
                            log = log + " metadata value set";
                            break;
                        case "DateTime":
                            // Standard Metadata Field - Date
                            anyStandardMetadata = true;
                            log = log + " DateTime Field Value='" + field.Value + "'";
                            // Parsed with the current culture. Unreadable text throws
                            // FormatException and stops the method, leaving taxonomy fields
                            // already saved but no standard fields.
                            var dateValue = DateTime.Parse(field.Value);
                            standardMetadata.Add(listField.InternalName, dateValue);
                            log = log + " metadata value set";
                            break;
                        case "Boolean":
                            // Standard Metadata Field - Boolean
                            anyStandardMetadata = true;
                            log = log + " Boolean Field Value='" + field.Value + "'";
                            // Text such as "Yes" or "1" becomes a real bool through ParseBoolean.
                            standardMetadata.Add(listField.InternalName, ParseBoolean(field.Value));
                            log = log + " metadata value set";
                            break;
                        default:
                            // Standard Metadata Field
                            anyStandardMetadata = true;
                            log = log + " Field Value='" + field.Value + "'";
                            // Dictionary.Add throws ArgumentException when two Metadata keys, for
                            // example a field's internal name and its title, resolve to the same
                            // field.
                            standardMetadata.Add(listField.InternalName, field.Value);
                            log = log + " metadata value set";
                            break;
                    }
                }
                else
                {
                    log = log + " not found and will be ignored.";
                }

                // One log line per Metadata entry, written only in debug mode.
                if (settings.DebugMode) LogInfoMessage(log, wizard);
            }

            // If any standard metadata save this first
            if (anyStandardMetadata)
            {
                if (settings.DebugMode) LogInfoMessage("About to save standard metadata...", wizard);
                // Only needed when a taxonomy branch has already run and saved the item.
                if (anyEnterpriseMetadata)
                {
                    // Enterprise metadata fields will have loaded the list schema, and need to reload the schema before standard metadata can be set
                    context.Load(fields);
                    context.ExecuteQuery();
                }
                // All standard values go into a single update and one round trip.
                foreach (var metadata in standardMetadata)
                {
                    item[metadata.Key] = metadata.Value;
                }
                item.Update();
                context.Load(item);
                context.ExecuteQuery();
                if (settings.DebugMode) LogInfoMessage("Save completed.", wizard);
            }
        }

        /// <summary>
        /// Returns false for null, empty or whitespace. "yes", "y", "t" and "true" in any case give
        /// true. Any other text that parses as an integer gives true unless it is zero, so "-3" is
        /// true and "0" is false. Everything else, such as "no" or "on", is false.
        /// </summary>
        public static bool ParseBoolean(string value)
        {
            var result = false;
            if (!string.IsNullOrWhiteSpace(value))
            {
                var lowerValue = value.ToLower();
                if ((lowerValue == "yes") || (lowerValue == "y") || (lowerValue == "t") || (lowerValue == "true"))
                {
                    result = true;
                }
                else
                {
                    var intValue = 0;
                    if (int.TryParse(value, out intValue))
                    {
                        result = intValue != 0;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Looks up a label in the given term set of the site collection's default term store, in
        /// the TermStoreCulture language. All objects are queued and loaded in one ExecuteQuery.
        /// The result is the first match's id as a string, a freshly created term's id when
        /// CreateMissingTerms is on, or an empty string.
        /// </summary>
        private static string GetTermIdForTerm(string term, Guid termSetId, ClientContext clientContext, ConnectorSettings settings, WizardSession wizard)
        {
            var termStringID = string.Empty;
            // Get a reference to the Default Site Collection's Term Store
            TaxonomySession taxonomySession = TaxonomySession.GetTaxonomySession(clientContext);
            TermStore termStore = taxonomySession.GetDefaultSiteCollectionTermStore();
            TermSet termSet = termStore.GetTermSet(termSetId);

            var cultureId = CultureInfo.GetCultureInfo(settings.TermStoreCulture).LCID;

            LabelMatchInformation lmi = new LabelMatchInformation(clientContext);
            lmi.Lcid = cultureId;
            // Leaves terms that are not available for tagging out of the matches.
            lmi.TrimUnavailable = true; 
            lmi.TermLabel = term;

            TermCollection termMatch = termSet.GetTerms(lmi);

            clientContext.Load(taxonomySession);
            clientContext.Load(termStore);
            clientContext.Load(termSet);
            clientContext.Load(termMatch);
            clientContext.ExecuteQuery();

            if (termMatch != null && termMatch.Count() > 0)
            {
                // When several terms share the label, the first returned is used.
                termStringID = termMatch.First().Id.ToString();
            }
            else if (termMatch != null && settings.CreateMissingTerms)
            {
                var newTermId = Guid.NewGuid();
                // CreateTerm and CommitAll are only queued on the client context. They reach the
                // server with the next ExecuteQuery, which is either the next term lookup or the
                // caller's item update.
                termSet.CreateTerm(term, lmi.Lcid, newTermId);
                termStore.CommitAll();
                termStringID = newTermId.ToString();
                if (settings.DebugMode) LogInfoMessage(string.Format("New term created '{0}'...", term), wizard);
            }
            else if (settings.DebugMode)
            {
                LogInfoMessage(string.Format("Term not found '{0}'...", term), wizard);
            }
            
            return termStringID;
        }

        /// <summary>
        /// Adds an info-level message to the wizard session; wizard must not be null.
        /// </summary>
        public static void LogInfoMessage(string message, WizardSession wizard)
        {
            wizard.Messages.Add(new Message(message, MessageLevel.Info, "Microsoft SharePoint Connector"));
        }
       
        /// <summary>
        /// Derives a 128-bit AES key from the passphrase with PBKDF2 (HMAC-SHA256, 1000 rounds,
        /// random 16-byte salt) and encrypts in CBC mode with a random IV. It returns Base64 of
        /// salt, then IV, then ciphertext, so the same input gives different output on each call. A
        /// 36-character GUID string becomes 48 ciphertext bytes after padding, 80 bytes in total,
        /// which is 108 Base64 characters.
        /// </summary>
        public static string EncryptData(string textData, string Encryptionkey)
        {
            System.Security.Cryptography.RijndaelManaged objrij = new System.Security.Cryptography.RijndaelManaged();
            //set the mode for operation of the algorithm   
            objrij.Mode = System.Security.Cryptography.CipherMode.CBC;
            //set the padding mode used in the algorithm.    
            //PKCS7 padding is defined in RFC 2898, PKCS #5 - Password-Based     
            //Cryptography Specifications Version 2.0  
            objrij.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
            //set the size, in bits, of the secret key    
            objrij.KeySize = 0x80;
            //set the block size, in bits, of the cryptographic operation.  
            objrij.BlockSize = 0x80;
            //set the secret key for the RijndaelManaged algorithm, derived from the passphrase and a random salt.    
            byte[] passBytes = System.Text.Encoding.UTF8.GetBytes(Encryptionkey);
            byte[] salt = new byte[0x10];
            new System.Security.Cryptography.RNGCryptoServiceProvider().GetBytes(salt);
            // Sixteen derived bytes match the 128-bit key size set above.
            byte[] EncryptionkeyBytes = new System.Security.Cryptography.Rfc2898DeriveBytes(passBytes, salt, 1000, System.Security.Cryptography.HashAlgorithmName.SHA256).GetBytes(0x10);
            objrij.Key = EncryptionkeyBytes;
            //a random IV for each message: the salt and the IV go before the encrypted text.
            objrij.GenerateIV();
            //Creates a symmetric Rijndael encryptor object.    
            byte[] TextBytes = System.Text.Encoding.UTF8.GetBytes(textData);
            System.Security.Cryptography.ICryptoTransform encryptor = objrij.CreateEncryptor();
            // The order salt, IV, ciphertext must match the offsets DecryptData reads.
            return Convert.ToBase64String(salt.Concat(objrij.IV).Concat(encryptor.TransformFinalBlock(TextBytes, 0, TextBytes.Length)).ToArray());
        }

        /// <summary>
        /// Reverses EncryptData. Bytes 0 to 15 are the salt used to derive the key again, bytes 16
        /// to 31 are the IV, and the ciphertext starts at byte 32. Invalid Base64 throws
        /// FormatException. A wrong key or tampered data normally fails the padding check and
        /// throws CryptographicException.
        /// </summary>
        public static string DecryptData(string EncryptedText, string Encryptionkey)
        {
            System.Security.Cryptography.RijndaelManaged objrij = new System.Security.Cryptography.RijndaelManaged();
            objrij.Mode = System.Security.Cryptography.CipherMode.CBC;
            objrij.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
            objrij.KeySize = 0x80;
            objrij.BlockSize = 0x80;
            byte[] encryptedTextByte = Convert.FromBase64String(EncryptedText);
            byte[] passBytes = System.Text.Encoding.UTF8.GetBytes(Encryptionkey);
            byte[] EncryptionkeyBytes = new System.Security.Cryptography.Rfc2898DeriveBytes(passBytes, encryptedTextByte.Take(0x10).ToArray(), 1000, System.Security.Cryptography.HashAlgorithmName.SHA256).GetBytes(0x10);
            objrij.Key = EncryptionkeyBytes;
            objrij.IV = encryptedTextByte.Skip(0x10).Take(0x10).ToArray();
            byte[] TextBytes = objrij.CreateDecryptor().TransformFinalBlock(encryptedTextByte, 0x20, encryptedTextByte.Length - 0x20);
            return System.Text.Encoding.UTF8.GetString(TextBytes);
        }
    }
}
