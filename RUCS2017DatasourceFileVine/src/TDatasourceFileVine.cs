namespace RUCS2017DatasourceFileVine
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Security.Cryptography;
	using System.Text;
	using BravaLor.Datasource2;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;

	/// <summary>
	/// Contains methods to integrate with FileVine.
	/// </summary>
	public class TDatasourceFileVine : TDatasourceBase
	{
		private TFileVineDatasourceSettings mSettings;

		private string mAccessToken = "";

		private string mSessionToken = "";

		private string mOrgId = "";

		private string mApiBaseUrl = "";

		private string mBaseUrl = "";

		private int mContactsIndex = 0;

		private int mContactsOffset = 0;
		private bool mContactsDone = false;

		/// <summary>
		/// Adds datasource rows.
		/// </summary>
		/// <param name="aIndex">The index of the last row added.</param>
		/// <param name="aRequestSize">The desired number of rows to add.</param>
		/// <param name="aTotal">The total number of rows.</param>
		/// <param name="aList">The list to add the rows to.</param>
		/// <returns><c>false</c> if error or finished; otherwise <c>true</c>.</returns>
		protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
		{
			try
			{
				// Whole pages of up to 1000 contacts are fetched until enough rows exist or paging
				// is finished. A page is added in full, so aList can end up larger than
				// aRequestSize.
				while (aList.Count < aRequestSize && !mContactsDone)
				{
					this.AddDatasourceRowsContacts(aList);
					FireProgressInfoEvent(TDatasourceStatusEnum.DownloadData, mContactsIndex, aTotal);
				}
			}
			catch (Exception ex)
			{
				// Any error from paging or parsing, including the exception thrown on a failed
				// request, ends up here. It marks the datasource as failed and stops the import.
				FailReason = "Error querying contacts: " + ex.Message;
				Failed = true;
				FireLogEvent(TDatasourceLogLevelEnum.Error, FailReason);
				return false;
			}

			aIndex = mContactsIndex;

			// Returns true while more pages remain, so the caller keeps asking for rows.
			return !mContactsDone;
		}

		/// <summary>
		/// Adds rows to fields in the contacts datasource.
		/// </summary>
		/// <param name="aList">The list to add the rows to.</param>
		protected void AddDatasourceRowsContacts(List<string[]> aList)
		{
			// Create HTTP request.
			string requestUri = mApiBaseUrl + "/core/contacts?limit=1000&offset=" + mContactsOffset.ToString();
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUri);
			request.Headers["Authorization"] = "Bearer " + mAccessToken;
			request.Headers["x-fv-sessionid"] = mSessionToken;
			request.ContentType = @"application/json";
			request.Accept = @"application/json";
			request.Method = WebRequestMethods.Http.Get;
			request.Timeout = 30000;

			// Issue HTTP request.
			WebExceptionStatus webExceptionStatus = WebExceptionStatus.Pending;
			HttpStatusCode? httpStatusCode = null;
			string result = null;

			if (!PerformHttpRequest(
				request: request,
				aGoodStatusCodes: new HttpStatusCode[] { },
				aRerequestOnConnectionCloseError: false,
				aLogResponseBody: true,
				aRetryWaitLengths: new int[] { 1000 },
				aWebExceptionStatus: ref webExceptionStatus,
				aHttpStatusCode: ref httpStatusCode,
				aResult: ref result))
			{
				// Thrown to the catch in AddDatasourceRows. The response body is included in the
				// message and is also logged by the request call.
				throw new Exception(
					"Status=" + webExceptionStatus.ToString()
					+ ", ResponseCode=" + httpStatusCode.ToString()
					+ ", ResponseBody=" + result);
			}
			else
			{
				JObject data = JObject.Parse(result);

				JArray dataArray = (JArray)data["items"];

				if (dataArray != null && dataArray.Count > 0)
				{
					// Put the result into our List as DataRows
					foreach (JObject item in dataArray)
					{
						// This counts contacts, not rows. One contact can give zero or many rows,
						// and progress and aIndex report this count.
						mContactsIndex++;

						// Create a normalized link to the contact in FileVine
						string externalId = "";
						JObject nativeId = (JObject)item["personId"];
						if (nativeId != null)
						{
							externalId = (string)nativeId["native"] ?? "";
						}

						// Contacts without a native person id get no row, because the id is needed
						// for the link and the identifier. They are still counted.
						if (!String.IsNullOrEmpty(externalId))
						{
							// Format the phones to a single list
							HashSet<string> phoneNumbers = new HashSet<string>();
							JArray phones = (JArray)item["phones"];
							if (phones != null)
							{
								foreach (JObject phone in phones)
								{
									phoneNumbers.Add((string)phone["number"] ?? "");
								}
							}

							// Setup regular record attributes
							string displayName = (string)item["fullName"] ?? "";
							string email = (string)item["primaryEmail"] ?? "";
							string address = "";
							string city = "";

							// Read primary address, only the first one
							JArray addresses = (JArray)item["addresses"];
							if (addresses != null)
							{
								// Only the first address is used. The loop breaks after one pass,
								// and with no addresses both fields stay empty.
								foreach (JObject contactAddress in addresses)
								{
									address = (string)contactAddress["fullAddress"] ?? "";
									city = (string)contactAddress["city"] ?? "";
									break;
								}
							}

							// Setup link attributes
							string popUpUri = mBaseUrl + "/#/addressbook/" + mOrgId + "/contact/" + externalId;
							string organisation = (string)item["fromCompany"] ?? "";

							// Export a contact record for each phone number
							foreach (string phoneNumber in phoneNumbers)
							{
								if (!String.IsNullOrEmpty(phoneNumber))
								{
									List<string> contact = new List<string>();
									contact.Add(phoneNumber);  // Phone
									contact.Add(displayName);  // DisplayName
									contact.Add(organisation); // Organization
									contact.Add(email);        // Email
									contact.Add(address);      // Address
									contact.Add(city);         // City
									contact.Add("");           // Country
									contact.Add(popUpUri);     // PopUpUri
									contact.Add(externalId);     // Identifier
									contact.Add("Contact");    // Type
									// The value order must match the field order in
									// CreateDatasourceFields. Every value is trimmed, and Country
									// is always empty.
									aList.Add(contact.Select(d => d.Trim()).ToArray());
								}
							}
						}
					}

					// The offset step must equal the limit of 1000 in the request URI, otherwise
					// pages overlap or get skipped. For example, offsets run 0, 1000, 2000 while
					// hasMore is true. A missing hasMore makes the cast throw, which fails the
					// import.
					if ((bool)data["hasMore"])
					{
						this.mContactsOffset += 1000;
					}
					else
					{
						this.mContactsDone = true;
					}
				}
				else
				{
					// An empty or missing items array ends paging even if hasMore was not read.
					this.mContactsDone = true;
				}
			}
		}

		/// <summary>
		/// Creates the datasource fields.
		/// </summary>
		protected override void CreateDatasourceFields()
		{
			// The field order here defines the column order of every row built in
			// AddDatasourceRowsContacts.
			AddDatasourceField(new TDatasourceField
			{
				Identifier = "Phone",
				FieldLabel = "Phone",
				FieldType = TDatasourceFieldTypeEnum.PhoneNumber,
				Disabled = false,
			});

			AddDatasourceField(new TDatasourceField
			{
				Identifier = "DisplayName",
				FieldLabel = "DisplayName",
				FieldType = TDatasourceFieldTypeEnum.Name,
				Disabled = false,
			});

			AddDatasourceField(new TDatasourceField
			{
				Identifier = "Organization",
				FieldLabel = "Organization",
				FieldType = TDatasourceFieldTypeEnum.Organization,
				Disabled = false,
			});

			AddDatasourceField(new TDatasourceField
			{
				Identifier = "Email",
				FieldLabel = "Email",
				FieldType = TDatasourceFieldTypeEnum.Email,
				Disabled = false,
			});

			AddDatasourceField(new TDatasourceField
			{
				Identifier = "Address",
				FieldLabel = "Address",
				FieldType = TDatasourceFieldTypeEnum.Address,
				Disabled = false,
			});

			AddDatasourceField(new TDatasourceField
			{
				Identifier = "City",
				FieldLabel = "City",
				FieldType = TDatasourceFieldTypeEnum.City,
				Disabled = false,
			});

			AddDatasourceField(new TDatasourceField
			{
				Identifier = "Country",
				FieldLabel = "Country",
				FieldType = TDatasourceFieldTypeEnum.Country,
				Disabled = false,
			});

			AddDatasourceField(new TDatasourceField
			{
				Identifier = "PopUpUri",
				FieldLabel = "PopUpUri",
				FieldType = TDatasourceFieldTypeEnum.Uri,
				Disabled = false,
			});

			AddDatasourceField(new TDatasourceField
			{
				Identifier = "Identifier",
				FieldLabel = "Identifier",
				FieldType = TDatasourceFieldTypeEnum.Custom,
				Disabled = false,
			});

			AddDatasourceField(new TDatasourceField
			{
				Identifier = "Type",
				FieldLabel = "Type",
				FieldType = TDatasourceFieldTypeEnum.Custom,
				Disabled = false,
			});
		}

		/// <summary>
		/// Creates a new MD5 hash from a passed in string.
		/// </summary>
		/// <param name="input">The string to create an MD5 hash for.</param>
		/// <returns>The MD5 hash.</returns>
		public static string CreateMD5(string input)
		{
			// Use input string to calculate MD5 hash
			using (MD5 md5 = System.Security.Cryptography.MD5.Create())
			{
				// ASCII encoding turns any character outside ASCII into '?', so the hash covers
				// those replaced bytes.
				byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
				byte[] hashBytes = md5.ComputeHash(inputBytes);

				// Convert the byte array to hexadecimal string
				StringBuilder sb = new StringBuilder(hashBytes.Length * 2);
				for (int i = 0; i < hashBytes.Length; i++)
				{
					// Two lowercase hex digits per byte, so the 16-byte hash becomes 32
					// characters.
					sb.AppendFormat("{0:x2}", hashBytes[i]);
				}
				return sb.ToString();
			}
		}

		/// <summary>
		/// Gets authentication information for HTTP/API communication.
		/// </summary>
		protected void GetTokens()
		{
			// Tokens are cleared first so that a failed login leaves them empty and the check
			// after GetTokens throws, instead of reusing earlier values.
			mAccessToken = "";
			mSessionToken = "";

			// Generate the session tokens
			HttpWebRequest oauthRequest = (HttpWebRequest)WebRequest.Create(mApiBaseUrl + "/session");
			oauthRequest.ContentType = @"application/json";
			oauthRequest.Accept = @"application/json";
			oauthRequest.Method = WebRequestMethods.Http.Post;
			oauthRequest.Timeout = 5000;

			// Generate the payload
			Dictionary<string, string> credentials = new Dictionary<string, string>();
			credentials["mode"] = "key";
			credentials["apiKey"] = mSettings.ApiKey;
			// The timestamp is UTC with milliseconds and a literal Z. The invariant culture keeps
			// the digits and separators fixed whatever the machine's locale.
			credentials["apiTimestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
			// The hash is the lowercase hex MD5 of "apiKey/apiTimestamp/apiSecret". It must use
			// the same timestamp string that goes into the payload, so the payload value is reused
			// rather than formatted again.
			credentials["apiHash"] = CreateMD5(
				credentials["apiKey"] + "/" +
				credentials["apiTimestamp"] + "/" +
				mSettings.ApiSecret
			);

			// Write payload out
			WriteRequestStream(oauthRequest, Newtonsoft.Json.JsonConvert.SerializeObject(credentials));

			// Issue HTTP request.
			WebExceptionStatus webExceptionStatus = WebExceptionStatus.Pending;
			HttpStatusCode? httpStatusCode = null;
			string result = null;

			// On failure nothing is parsed and the fields stay empty. InitializeDatasource turns
			// that into "Unable to retrieve tokens".
			if (PerformHttpRequest(
				request: oauthRequest,
				aGoodStatusCodes: new HttpStatusCode[] { },
				aRerequestOnConnectionCloseError: false,
				aLogResponseBody: false,
				aRetryWaitLengths: new int[] { 1000 },
				aWebExceptionStatus: ref webExceptionStatus,
				aHttpStatusCode: ref httpStatusCode,
				aResult: ref result))
			{
				JObject data = JObject.Parse(result);
				this.mAccessToken = (string)data["accessToken"] ?? "";
				// The refresh token is stored as the session token and is sent as the
				// x-fv-sessionid header on every contacts request.
				this.mSessionToken = (string)data["refreshToken"] ?? "";
				this.mOrgId = (string)data["orgId"] ?? "";
			}
		}

		/// <summary>
		/// Initializes the datasource.
		/// </summary>
		/// <param name="aJsonDatasourceSettings">The settings needed by the datasource.</param>
		/// <param name="aFullImport">if set to <c>true</c> import all datasource rows; otherwise import only the datasource fields.</param>
		protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
		{
			FireLogEvent(TDatasourceLogLevelEnum.Info, "FileVine initialize");

			base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

			mSettings = JsonConvert.DeserializeObject<TFileVineDatasourceSettings>(aJsonDatasourceSettings);

			if (mSettings == null)
			{
				throw new System.ArgumentException("Invalid FileVine settings.");
			}

			if (String.IsNullOrEmpty(mSettings.ApiKey))
			{
				throw new System.ArgumentNullException("ApiKey");
			}

			if (String.IsNullOrEmpty(mSettings.ApiSecret))
			{
				throw new System.ArgumentNullException("ApiSecret");
			}

			// Check the domain
			if (String.IsNullOrEmpty(mSettings.Domain))
			{
				throw new System.ArgumentNullException("Domain");
			}

			// The domain must exactly match one of the three names, including case. Any other
			// value throws.
			if (mSettings.Domain == "United States")
			{
				mBaseUrl = "https://app.filevine.com";
				mApiBaseUrl = "https://api.filevine.io";
			}
			else if (mSettings.Domain == "Canada")
			{
				mBaseUrl = "https://app.filevine.ca";
				mApiBaseUrl = "https://api.filevine.ca";
			}
			else if (mSettings.Domain == "Custom")
			{
				if (!String.IsNullOrEmpty(mSettings.CompanyName))
				{
					// A custom instance uses the company name as a subdomain for both the web app
					// and the API host.
					mBaseUrl = "https://" + mSettings.CompanyName + ".filevineapp.com";
					mApiBaseUrl = "https://" + mSettings.CompanyName + ".api.filevineapp.com";
				}
				else
				{
					throw new System.ArgumentNullException("CompanyName");
				}
			}
			else
			{
				throw new System.Exception("Domain " + mSettings.Domain + " is not a valid domain");
			}

			GetTokens();

			// All three values are required. The org id goes into every contact's pop-up link, and
			// the two tokens go on every request.
			if (String.IsNullOrEmpty(mAccessToken) || String.IsNullOrEmpty(mSessionToken) || String.IsNullOrEmpty(mOrgId))
			{
				throw new System.Exception("Unable to retrieve tokens");
			}
		}

		/// <summary>
		/// Writes a string to the request stream.
		/// </summary>
		/// <param name="aRequest">The request.</param>
		/// <param name="aStreamValue">The string to write.</param>
		protected static void WriteRequestStream(HttpWebRequest aRequest, string aStreamValue)
		{
			var _postData = Encoding.UTF8.GetBytes(aStreamValue);
			// ContentLength is the UTF-8 byte count, not the character count. It must be set
			// before the request stream is opened.
			aRequest.ContentLength = _postData.Length;
			using (Stream _stream = aRequest.GetRequestStream())
			{
				_stream.Write(_postData, 0, _postData.Length);
				_stream.Close();
			}
		}
	}
}
