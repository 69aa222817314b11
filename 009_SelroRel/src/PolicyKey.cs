using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using ApiUseInfo;

namespace SelroRel
{
	public class PolicyKey : Entity, IComparable
	{

		#region Static Methods and Properties

		static readonly List<string> c_gridColNames = new List<string>()
			{ "kind", "idf", "description" };
		static readonly List<string> c_gridHeaders = new List<string>()
			{ "Kind", "Identifier", "Description" };
		static readonly List<bool> c_gridColWritable = new List<bool>()
			{ false, false, false };
		static readonly List<GridCellCode> c_gridColTypes = new List<GridCellCode>()
			{ GridCellCode.Text, GridCellCode.Text, GridCellCode.LargeText };
		public static readonly GridDefinition TypeGridDef = new GridDefinition(c_gridColNames, c_gridHeaders, c_gridColWritable, c_gridColTypes);
		/// <summary>
		/// Separators used to split comments into words before fuzzy matching names against them.
		/// </summary>
		private static readonly char[] c_splitter1 = new char[] { '/', ' ', ',', ';', '-', '(', ')' };

		public static string Key1Name { get; private set; }
		public static string Key2Name { get; private set; }
		public static void SetKey1Name(string typeName)
		{
			Key1Name = typeName;
			OutputLog.LOG("Custom Policy-Key1 Name set to: " + typeName, OutputLog.LOG_TYPE.WARNING);
		}
		public static void SetKey2Name(string typeName)
		{
			Key2Name = typeName;
			OutputLog.LOG("Custom Policy-Key2 Name set to: " + typeName, OutputLog.LOG_TYPE.WARNING);
		}

		#endregion // Static Methods and Properties

		#region Member Variables

		private int e_id = -1, // aka. IdDB
		e_serviceDomainDB = -1;
		private Realm e_realm;
		private string e_xml = "",
		e_name = "",
		e_restrictionTypeName = "None",
		m_description;
		private RestrictionType e_restrictionType = RestrictionType.None; // Credential Type
		internal ServiceDomainEntity m_serviceDomain;
		internal Dictionary<string, int> m_DBlinks = new Dictionary<string, int>(); // To accumulate URL references from the input

		private List<ApplEntity> m_applications = new List<ApplEntity>();
		private string m_lastError = "";
		private List<string> m_comments = new List<string>(); // To save comments on the access restrictions used
		private HashSet<EndpointRegistry> m_sources = new HashSet<EndpointRegistry>(); // To save the endpoint policy it originates from, if any.

		#endregion // Member Variables

		
		#region Properties
		
		public override Realm EntityRealm { get { return e_realm; } }
		public override int SortSequence { get { return (int)Kind; } }
		public HashSet<EndpointRegistry> Sources { get { return m_sources; } }
		public ServiceDomainEntity ServiceDomain { get { return m_serviceDomain; } set { m_serviceDomain = value; } }
		public Dictionary<string, int> LinksDB { get { return m_DBlinks; } }
		public string Identification { get { return e_name; } }
		public override string Name { get { return e_name; } }
		public override string VerboseName2
		{
			get
			{
				// Any realm other than the zero value dereferences m_serviceDomain, so an Outline
				// key loaded with a non-zero realm and no domain throws here.
				return e_realm != 0 ? this.m_serviceDomain.Name + ">>" + e_name : e_name;
			}
		}
		public RestrictionType Kind { get { return e_restrictionType; } }
		public List<ApplEntity> Applications { get { return m_applications; } }
		/// <summary>
		/// The description is built lazily once and then cached in m_description; after sources or
		/// comments change, PrepareForRebuild must reset it, or the old text stays.
		/// </summary>
		public override string Description { get { return m_description ?? serializeDescription(); } }
		public string Xml { get { return e_xml; } }
		public int Id { get { return e_id; } }
		public int IdDB { get { return e_id; } }
		public string LastError { get { return m_lastError; } }

		public override GridDefinition EntityGridDefinition()
		{
			return PolicyKey.TypeGridDef;
		}
		
		public override int ImageIndex { get { return -1; } }
		public override int SelectedImageIndex { get { return -1; } }

		public override string DisplayImageKey()
		{
			switch (e_restrictionType)
			{
				case (RestrictionType.Certificate):
					return "cert";
				case (RestrictionType.IpRange):
					return "ip-range";
				case (RestrictionType.Ip):
					return "ip";
				default:
					return "key";
			}
		}

		public override string DisplaySelectedImageKey() { return DisplayImageKey(); }

		public override string EntityClassName { get { return "Access Restriction: " + ApiUseInfo.AccessRestriction.RestrictionNames[e_restrictionType]; } }
		public override string OwnGridIndicator { get { return ""; } }
		public override string OwnGridTitle { get { return ApiUseInfo.AccessRestriction.RestrictionNames[e_restrictionType]; } }

		#endregion // Properties

		
		
		#region Constructors
		
		public PolicyKey()
		{ }

		/// <summary>
		/// Client ids, certificate names and development keys belong to the Outline realm and must
		/// not carry a service domain; IP ranges belong to Deployment and require one. None and
		/// Ip always throw.
		/// </summary>
		public PolicyKey(AccessRestriction res, ServiceDomainEntity dom = null)
		{
			switch (res.Type)
			{
				case RestrictionType.None:
				case RestrictionType.Ip:
					throw new NotImplementedException("Access Restriction " + res.Type.ToString());
				case RestrictionType.OAuthClientId:
				case RestrictionType.Certificate:
				case RestrictionType.ApiKey:
					e_realm = Realm.Outline;
					m_serviceDomain = null;
					if (dom != null) { throw new Exception("Service Domain not allowed for " + res.Type.ToString()); }
					break;
				case RestrictionType.IpRange:
					e_realm = Realm.Deployment;
					m_serviceDomain = dom;
					if (dom == null) { throw new Exception("Service Domain missing for " + res.Type.ToString()); }
					break;
			}
			e_restrictionType = res.Type;
			e_name = res.Key; // Identifier
			if (!string.IsNullOrWhiteSpace(res.Comment))
			{
				addComment(res.Comment);
			}
		}

		private void addComment(string newComment)
		{
			if (string.IsNullOrWhiteSpace(newComment)) { return; }

			// Comments are trimmed, whitespace-normalized and compared case-insensitively, so "Foo
			// bar" and "foo bar" are stored once.
			string toAdd = UtilString.NormalizeWhiteSpace(newComment.Trim());
			if (null != m_comments.Find(new Predicate<string> (s => s.Equals(toAdd, StringComparison.OrdinalIgnoreCase) )))
			{
				return;
			}
			m_comments.Add(toAdd);
		}

		#endregion // Constructors

		
		#region Methods

		public void AddSource(EndpointRegistry ep)
		{
			m_sources.Add(ep);
		}

		/// <summary>
		/// Clears sources, comments and the cached description so they can be collected again; the
		/// returned old description lets the caller check whether the rebuilt one differs.
		/// </summary>
		public string PrepareForRebuild()
		{
			m_sources = new HashSet<EndpointRegistry>(); // Empty the endpoint references

			m_comments = new List<string>(); // Empty the comments
			string before = m_description; // Return the description before setting it to empty. Used to test if description has changes or not.
			m_description = null; // Empty the description, as it is made from its sources.
			return before;
		}

		private string serializeDescription()
		{
			// With no comments and no sources the cached description becomes the empty string,
			// even when applications are linked, so applications alone never produce a
			// description.
			if (m_comments.Count() == 0 & m_sources.Count == 0)
			{
				m_description = "";
				return m_description;
			}

			StringBuilder sb = new StringBuilder();

			if (m_comments.Count() > 0)
			{
				sb.Append("COMMENTS: ");
				sb.Append(string.Join(", ", m_comments));
			}
			if (m_applications.Count() > 0)
			{
				if (m_comments.Count() > 0)
				{
					sb.Append("; ");
				}
				sb.Append("APPLICATIONS: ");
				sb.Append(string.Join(", ", m_applications));
			}
			if (m_sources.Count() > 0)
			{
				if (m_comments.Count() > 0 | m_applications.Count() > 0)
				{
					sb.Append("; ");
				}
				sb.Append("ENDPOINTS: ");
				sb.Append(string.Join(", ", m_sources));
			}

			m_description = sb.ToString();
			return m_description;
		}

		/// <summary>
		/// Takes a fresh id before writing the row; the id stays assigned to this key even if
		/// saving reports failure.
		/// </summary>
		public long SaveNewToDbRow(DataRow row)
		{
			e_id = SoaBrowser.NextPolicyKeyId();
			row["id"] = e_id;

			if (SaveToDbRow(row))
			{
				return e_id;
			}
			return -1;
		}

		public bool SaveToDbRow(DataRow row)
		{
			row[NameProp] = e_name;
			row["xml"] = e_xml;
			row["description"] = Description;
			// -1 marks a key with no service domain, matching the default of e_serviceDomainDB.
			row["ServiceDomain"] = m_serviceDomain == null ? -1 : m_serviceDomain.IdDB;
			row["typeName"] = e_restrictionTypeName;
			row["realmScope"] = (int)e_realm; // Enum type Realm
			row["restrictionType"] = (int)e_restrictionType; // Enum RestrictionType

			return true;
		}

		internal bool LoadFromDB(DataRow row)
		{
			Type stringType = Type.GetType("System.String"); // A nice performance optimization for this.

			// Only non-string columns whose name starts with an uppercase letter and whose value
			// is not DBNull become links; each value is cast straight to int, so a non-int column
			// passing this filter throws.
			foreach (DataColumn col in row.Table.Columns) // All other column names are 10 char Uppercase Hex URL-ids, treated as ints
			{
				char c0 = col.ColumnName[0]; // typically ColumnName is '{NQ0124ABCD}' a 10 char String; same as, ie: '{UQ141231ABCD}'
				if (col.DataType != stringType && 
					Char.IsUpper(c0) && 
					row[col].GetType() != typeof(DBNull))
				{
					// Dictionary.Add throws on a duplicate key, so calling this twice on the same
					// instance fails unless m_DBlinks is cleared first.
					m_DBlinks.Add(col.ColumnName, (int)row[col]);
				}
			}

			e_id = row.Field<int>("id");
			e_name = row.Field<String>(NameProp).Trim();
			e_restrictionTypeName = row.Field<String>("typeName");
			e_restrictionType = (RestrictionType)row.Field<int>("restrictionType");
			e_realm = (Realm)row.Field<int>("realmScope");
			m_description = row.Field<String>("description");
			e_serviceDomainDB = row.Field<int>("ServiceDomain");
			e_xml = row.Field<String>("xml");

			return true;
		}
		
		public override void Delete()
		{
			foreach (ApplEntity applx in m_applications)
			{
				applx.RemovePolicyKey(this); // Unlink them before deleting
			}
			m_serviceDomain = null; // Unlink as well, but ServiceDomain is 'owned' by the ServiceDomain, so it shouldn't be deleted by us.

			SoaBrowser.DeletePolicyKey(this);
		}

		#endregion // Methods

		public bool AddApplication(ApplEntity app)
		{
			// Make sure we don't add the same more than once!
			if (m_applications.Contains(app)) { return true; } // Ensure the method is idempotent
			// An application can only be linked to a key of the same realm; on mismatch the reason
			// is kept in LastError and false is returned.
			if (app.EntityRealm != this.e_realm)
			{
				m_lastError = "Attmpt to add application" + app.VerboseName + " not in the realm '" + e_realm.ToString();
				return false;
			}
			this.m_applications.Add(app);
			app.AddPolicyKey(this); // Update the other side back-reference
			return true;
		}

		public bool RemoveApplication(ApplEntity app)
		{
			// Removing an application that is not linked returns false without setting LastError.
			if (!m_applications.Contains(app)) { return false; } // Ensure the method is idempotent
			if (app.EntityRealm != this.e_realm)
			{
				m_lastError = "Attmpt to remove application" + app.VerboseName + " not in the realm '" + e_realm.ToString();
				return false;
			}
			this.m_applications.Remove(app);
			app.RemovePolicyKey(this); // Update the other side back-reference
			return true;
		}

		public override string ToString()
		{
			string restType = "(" + AccessRestriction.RestrictionNames[e_restrictionType] + ")";
			// For Deployment keys m_serviceDomain must be set, otherwise this throws.
			return e_realm != Realm.Deployment ? restType + e_name : restType + e_name + " <-" + m_serviceDomain.Name;
		}

		public override bool isEqual(Entity other, out string different)
		{
			different = "";
			string desc = string.Empty;
			PolicyKey otherEnt = other as PolicyKey;
			// A non-PolicyKey comparand counts as equal.
			if (otherEnt == null) { return true; } // Should never occur
			List<string> desc2 = new List<string>();

			// RestrictionType kind;
			if (this.Kind != otherEnt.Kind)
			{
				desc = ">> Restriction-kind different: " + this.Kind.ToString() + " != " + otherEnt.Kind.ToString();
				if (this.EntityRealm != otherEnt.EntityRealm)
				{
					desc += " (" + this.EntityRealm.ToString() + " != " + otherEnt.EntityRealm.ToString() + ")";
				}
			}

			//Identification
			if (!this.Identification.Equals(otherEnt.Identification))
			{
				desc2.Add("Identification: " + this.Identification + " != " + otherEnt.Identification);
			}

			// The kind difference comes first in the result, then the identification difference,
			// joined by " >> ".
			bool kindDiffers = !string.IsNullOrEmpty(desc);

			if (desc2.Count > 0 | kindDiffers)
			{
				different = desc2.Count == 0 ? desc : desc + " >> " + string.Join(", ", desc2);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns an empty result unless the key has sources and is a CertDn; lowDist is the
		/// largest Levenshtein distance that still counts as a match, 0 meaning exact apart from
		/// case.
		/// </summary>
		public Dictionary<ApplEntity, string> GetPossibleAssocs(int lowDist, ServiceDomainEntity dom, string delimiter = "\r\n      ")
		{
			Dictionary<ApplEntity, string> matches = new Dictionary<ApplEntity, string>();

			if (m_sources.Count == 0) { return matches; }
			if (this.Kind != RestrictionType.Certificate) { return matches; } // For now only applies to CertDn

			Dictionary<ApplEntity, List<string>> findings = new Dictionary<ApplEntity, List<string>>();

			// Search both comments of the (current) key and the policy endpoints that match the (current) Service Domain

			// start with possible assoc with dep address, using (current) domain as filter:
			possibleAssocsFromEntry(dom, lowDist, findings);

			// Make comines strings in 'matches'
			foreach (KeyValuePair<ApplEntity, List<string>> kvp in findings)
			{
				string both = String.Join(delimiter, kvp.Value);
				matches.Add(kvp.Key, both);
			}

			return matches;
		}

		/// <summary>
		/// Findings a text in a comment (strings separated by characters in c_splitter1 split first).
		/// </summary>
		/// <param name="textToFind">The text to find as far from the comment rows</param>
		/// <param name="comment">The actual comment to scan</param>
		/// <param name="lowDist">The distance - no of edits or less - for the match. Note that we search case-insensitive. Exact match would be 0</param>
		private bool findInComment(string textToFind, string comment, int lowDist)
		{
			// Each comment piece is compared whole, so with lowDist 1 the text "abc" matches the
			// piece "abd" in "x/abd;y", but not a piece that only contains it.
			foreach (string com in comment.Split(c_splitter1))
			{
				if (UtilString.LevenshteinDistance(com.ToLower(), textToFind.ToLower()) <= lowDist) { return true; }
			}
			return false;
		}

		private void possibleAssocsFromEntry(ServiceDomainEntity dom, int lowDist, Dictionary<ApplEntity, List<string>> findings)
		{
			// Only endpoints in the given domain are used for the address clues; a null dom
			// selects endpoints without a domain.
			List<EndpointRegistry> inAddrEps = m_sources.ToList().FindAll(e => e.ServiceDomain == dom);
			foreach (ApplEntity app in SoaBrowser.AllApplications)
			{
				// Infrastructure applications are never suggested.
				if (app.Infrastructure) { continue; }

				// Check Level: 'Direct' First - The Name
				int dist = UtilString.LevenshteinDistance(this.Identification.ToLower(), app.Name.ToLower());
				if (dist <= lowDist)
				{
					addToFindings(findings, app, dist == 0 ? "The name is equal to the " + this.Kind.ToString() + " identifier" : "The Name sounds like the " + this.Kind.ToString() + " identifier");
				}

				// Check Level 'Direct' part two -  The Comment
				if (m_comments != null && m_comments.Count > 0)
				{
					bool isMatch = false;
					foreach (string com in m_comments)
					{
						isMatch = findInComment(app.Name, com, lowDist);
						if (isMatch) { break; }
					}
					if (isMatch)
					{
						addToFindings(findings, app, "The name (or similar to) found in the " + this.Kind.ToString() + " comments");
					}
				}

				// Check: 'Indirect' clue: Check if any of the deployment addresses is mentioned as a comment in any Access Restriction in any endpoint policy
				List<ApplEntity> deployed = app.DeployedInDomain(dom);
				// If there has been a deployment done...
				if (deployed.Count != 0 & inAddrEps.Count != 0)
				{
					// Check if all ip-addresses in all endpoint policies 
					bool eqAll = false;
					bool eqSevr = false;
					bool eqSome = false;
					bool epFilled = inAddrEps.Count > 0;
					foreach (ApplEntity depl in deployed)
					{
						if (depl.Host == null | inAddrEps.Count == 0) { continue; }
						foreach (AddressEntity addr in depl.Host.Addresses)
						{
							if (addr.IsDnsName) { continue; }

							// Counts IP entries equal to this address over all domain endpoints;
							// one endpoint with two equal entries adds 2, so matching can reach
							// noEp without every endpoint listing it.
							int matching = 0;
							int noEp = inAddrEps.Count;
							foreach (EndpointRegistry ep in inAddrEps)
							{
								if (!(ep.Tag is EndpointPolicy)) { continue; }
								foreach (ApiUseInfo.IpRestriction ipr in (ep.Tag as EndpointPolicy).AccessInfo.IpList)
								{
									if (ipr.IpNumber.Equals(addr.Address))
									{
										matching++;
										// Uses a fixed distance of 1 for finding this key's
										// identifier in an IP entry comment, independent of
										// lowDist.
										bool com = findInComment(this.Identification, ipr.Comment, 1);
										if (com) { eqSevr |= com; }
									}
								}
							}

							// eqAll and eqSome are sticky over all addresses and deployments: one
							// fully matching address is enough for the ALL finding.
							eqAll |= noEp == matching;
							eqSome |= matching > 0;

							// Once ALL and the comment clue are both found no further finding can
							// change, so scanning stops early.
							if (eqAll & epFilled & eqSevr) { break; } // No point in going on here.
						}

						if (eqAll & epFilled & eqSevr) { break; } // No point in going on here.
					}

					string what = "One or more ip-addresses associated with a deployment appears in ";
					string where = " Endpoint Policies as this ";
					// ALL is reported in place of SOME, never both; the comment clue is reported
					// separately.
					if (eqAll & epFilled)
					{
						addToFindings(findings, app, what + "ALL" + where + this.Kind.ToString());
					}
					else if (eqSome)
					{
						addToFindings(findings, app, what + "SOME" + where + this.Kind.ToString());
					}

					if (eqSevr)
					{
						addToFindings(findings, app, this.Kind.ToString() + " identification appears in comments of IP-addresses  of a deployment");
					}
				}
			}
		}

		public string GetHintsText(Dictionary<ApplEntity, string> hints, string prefix)
		{
			if (hints.Count == 0) { return "No suggestions."; }

			StringBuilder sb = new StringBuilder();
			sb.AppendLine("Number of possible matching applications detected: " + hints.Count.ToString());
			int count = 0;
			foreach (KeyValuePair<ApplEntity, string> fount in hints)
			{
				// Entries are separated by a newline with none after the last; the header line
				// always ends with one.
				if (count > 0) { sb.Append(Environment.NewLine); }
				sb.Append(prefix + fount.Key.VerboseName + ">> " + fount.Value);
				count++;
			}

			return sb.ToString();
		}

		private void addToFindings(Dictionary<ApplEntity, List<string>> findings, ApplEntity app, string toAdd)
		{
			List<string> founds;
			// Collects every reason per application in the order found, so one application can
			// carry several hints.
			if (!findings.TryGetValue(app, out founds))
			{
				founds = new List<string>();
				findings.Add(app, founds);
			}
			founds.Add(toAdd);
		}

		#region Grid Presentation

		public override bool PopulateOwnDataGrid(System.Windows.Forms.DataGridView grid, int startRow = 0, bool allowEdit = true)
		{
			try
			{
				// The grid edit handler reads the entity being edited from Tag, so it must be set
				// before rows are filled.
				grid.Tag = this; // Used in DataGridView edit event handler.
				grid.Rows.Clear();

				PopulateGridPropertyNames(grid, startRow);

				// The property name rows must exist before values are written into column 1; the
				// three value rows follow in the order of ownGridSetup.
				cleanupOwnDataGrid(grid, startRow);

				int row = startRow;

				grid.Rows[row].Cells[1].ReadOnly = true;
				((System.Windows.Forms.DataGridViewTextBoxCell)grid.Rows[row++].Cells[1]).Value = ApiUseInfo.AccessRestriction.RestrictionNames[e_restrictionType];

				grid.Rows[row].Cells[1].ReadOnly = true;
				((System.Windows.Forms.DataGridViewTextBoxCell)grid.Rows[row++].Cells[1]).Value = Identification;

				// Only the description cell may be edited, and only when allowEdit is set; kind
				// and identifier are always read-only.
				grid.Rows[row].Cells[1].ReadOnly = !allowEdit;
				((System.Windows.Forms.DataGridViewTextBoxCell)grid.Rows[row++].Cells[1]).Value = Description;

				grid.ClearSelection();
				return true;
			}
			catch (Exception e)
			{
				OutputLog.PROCESS_EXCEPTION("Internal Error in PolicyKey.PopulateOwnDataGrid, PolicyKey: " + this.Name, e, false);
				return false;
			}
		}

		internal override List<Tuple<string, string>> ownGridSetup()
		{
			return new List<Tuple<string, string>>() 
			{
				Tuple.Create<string, string>(KindProp,"Kind"),
				Tuple.Create<string, string>("idf","Identifier"),
				Tuple.Create<string, string>(DescProp,"Description"),
			};
		}

		public override bool PopulateDataGridRow(System.Windows.Forms.DataGridViewRow row, int startColumn = 0)
		{
			try
			{
				row.Tag = this;
				int col = startColumn;

				((System.Windows.Forms.DataGridViewTextBoxCell)row.Cells[col++]).Value = this.Kind;
				((System.Windows.Forms.DataGridViewTextBoxCell)row.Cells[col++]).Value = this.Identification;
				((System.Windows.Forms.DataGridViewTextBoxCell)row.Cells[col++]).Value = this.Description;

				return true;
			}
			catch (Exception e)
			{
				OutputLog.PROCESS_EXCEPTION("--Internal Error in PolicyKey.PopulateDataGridRow, row: " + row.DataGridView.Name, e, false);
				return false; //Failed - ie the row was not populated.
			}
		}
		#endregion // Grid Presentation
	}
}
