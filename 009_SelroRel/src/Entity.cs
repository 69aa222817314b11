using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;

using System.Reflection;
using System.Windows.Forms;


namespace SelroRel
{
	public abstract class Entity : IComparable
	{
        public const string NameProp   = "name";
		public const string DescProp   = "desc";
		public const string UrlProp    = "url";
		public const string VerProp    = "ver";
		public const string AliasProp  = "alias";
		public const string KindProp   = "kind";
		public const string BuProp     = "bu";
		public const string ExtProp    = "ext";
		public const string GenericProp= "gen";
		public const string SingleUserProp = "sng";
		public const string GroupProp  = "group";


		public static readonly Dictionary<string, string> PropName2Title = new Dictionary<string, string>()
																		   {
																			{ NameProp, "Name" },
																			{ DescProp, "Description" },
																			{ UrlProp, "Link" },
																			{ AliasProp, "Alias" },
																			{ VerProp, "Version" },
																			{ BuProp, "Business Unit" },
																			{ ExtProp, "External" },
																			{ GenericProp, "Generic" } 
																		   };

		/// <summary>
		/// These static fields run in textual order, so PropName2Title must stay declared above
		/// them. Otherwise the lookup in getGridTuple would hit a null dictionary during type
		/// initialization.
		/// </summary>
		public static readonly Tuple<string, string, Type> GridNameTuple = getGridTuple(NameProp, typeof(DataGridViewTextBoxCell));
		public static readonly Tuple<string, string, Type> GridDescTuple = getGridTuple(DescProp, typeof(DataGridViewTextBoxCell));
		public static readonly Tuple<string, string, Type> GridUrlTuple = getGridTuple(UrlProp, typeof(DataGridViewTextBoxCell));
		public static readonly Tuple<string, string, Type> GridAliasTuple = getGridTuple(AliasProp, typeof(DataGridViewTextBoxCell));
		public static readonly Tuple<string, string, Type> GridVersionTuple = getGridTuple(VerProp, typeof(DataGridViewTextBoxCell));
		public static readonly Tuple<string, string, Type> GridBuTuple = getGridTuple(BuProp, typeof(DataGridViewTextBoxCell));
		public static readonly Tuple<string, string, Type> GridExtTuple = getGridTuple(ExtProp, typeof(DataGridViewCheckBoxCell));
		public static readonly Tuple<string, string, Type> GridGenTuple = getGridTuple(GenericProp, typeof(DataGridViewCheckBoxCell));

		private static Tuple<string, string, Type> getGridTuple(string propKey, Type cellType)
		{
			// An unknown key still yields a usable row, with the raw key as its header, and is
			// logged as critical instead of failing.
			if (!PropName2Title.TryGetValue(propKey, out string gridHeaderTitle))
			{
				gridHeaderTitle = propKey;
				OutputLog.LOG("Internal error in getGridTuple", OutputLog.LOG_TYPE.CRITICAL);
			}

			return Tuple.Create(propKey, gridHeaderTitle, cellType);
		}

		public static readonly DataGridViewCellStyle GridReadOnlyStyle = new DataGridViewCellStyle() { BackColor = Color.GhostWhite };
		public static readonly DataGridViewCellStyle GridEditableStyle = new DataGridViewCellStyle() { BackColor = Color.SeaShell, Font = new Font("Segoe UI", 9, FontStyle.Italic) };

		public static Dictionary<GridCellCode, Type> GridCellType = new Dictionary<GridCellCode, Type>()
																   {
																	  { GridCellCode.Text, typeof(string) },
																	  { GridCellCode.LargeText, typeof(string) },
																	  { GridCellCode.Boolean, typeof(bool) },
																	  { GridCellCode.Link, typeof(string) },
																	  { GridCellCode.Check, typeof(bool) },
																	  { GridCellCode.Num, typeof(int) }
																   };

		private static readonly List<string> c_gridColNames = new List<string> { "name", "description", "doc" };
		private static readonly List<string> c_gridHeaders = new List<string> { "Name", "Description", "Documentation" };
		/// <summary>
		/// The writable flags and cell types are sized from c_gridColNames, so they must stay
		/// declared after it. With three names this gives three read-only columns typed Text, Text,
		/// LargeText.
		/// </summary>
		private static readonly List<bool> c_gridColWritable = Enumerable.Repeat(false, c_gridColNames.Count).ToList();
		private static readonly List<GridCellCode> c_gridColTypes = Enumerable.Repeat(GridCellCode.Text, c_gridColNames.Count - 1)
																			   .Concat(new GridCellCode[] { GridCellCode.LargeText })
																			   .ToList();

		/// <summary>
		/// The name, header, writable and type lists are matched by index, so they must keep the
		/// same length and order.
		/// </summary>
		public static readonly GridDefinition TypeGridDef = new GridDefinition(c_gridColNames,
																			   c_gridHeaders,
																			   c_gridColWritable,
																			   c_gridColTypes);
		public virtual string EntityClassName
		{
			get { return GetType().Name; }
		}

		public virtual string EntityClassOriginName
		{
			get { return GetType().Name; }
		}


		public virtual bool IsSoaEntity
		{
			get; set;
		} = false;

		public virtual string Description
		{
			get { return string.Empty; }
			set { }
		}

		public virtual string DisplayName
		{
			get { return ToString(); }
		}

		public virtual string DisplayName2 => DisplayName;

		/// <summary>
		/// return string to use in the indicator column of the Own property grid to inditace editabililty
		/// </summary>
		public virtual string OwnGridIndicator
		{
			get { return ""; }
		}

		public virtual string OwnGridTitle
		{
			get { return EntityClassName; }
		}

		/// <summary>
		/// Return the propertygrid description of what goes in the OWN section of the property grid
		/// </summary>
		public static GridDefinition TypeGridDefinition(Realm realm) => TypeGridDef;
		public virtual GridDefinition EntityGridDef => TypeGridDef;
		public virtual GridDefinition EntityGridDefinition() => TypeGridDef;

		/// <summary>
		/// The grid fields of the entity, one GridEntry a column; the base has none.
		/// </summary>
		public virtual List<GridEntry> GetGridFields(bool allowEdit = false, bool newLineInFields = true) => new List<GridEntry>();

		public virtual List<GridEntry> GetGridFieldsVerbose(bool allowEdit, out int baseCount, bool newLineInFields = true)
		{
			List<GridEntry> fields = GetGridFields(allowEdit, newLineInFields);
			baseCount = fields.Count;
			return fields;
		}

		/// <summary>
		/// The cached column list of the realm; fromCache is false when it was created now.
		/// </summary>
		protected static List<GridEntry> getGridFieldsForRealm(Realm realm, Dictionary<Realm, List<GridEntry>> cache, out bool fromCache)
		{
			fromCache = cache.TryGetValue(realm, out List<GridEntry> fields);
			if (!fromCache)
			{
				fields = new List<GridEntry>();
				cache[realm] = fields;
			}
			return fields;
		}

		/// <summary>
		/// Sets the text of column col, adding its entry first when addEntry is true; returns the
		/// next column.
		/// </summary>
		public static int SetTextGridField(bool addEntry, List<GridEntry> fields, int col, (string fieldCode, string defaultTitle, GridCellCode gridCell) def, string value, bool writable = false)
		{
			if (addEntry)
			{
				fields.Add(new GridEntry() { FieldName = def.fieldCode, FieldTitle = def.defaultTitle, Writable = writable, ValueDef = new GridValueText(def.gridCell) });
			}
			fields[col].ValueDef.Value = value;
			return col + 1;
		}

		/// <summary>
		/// fill the OWN property grid parts with data from the entity with the given grid cooridinates
		/// </summary>
		/// <param name="grid"></param>
		public virtual bool PopulateOwnDataGrid(DataGridView grid, int startRow = 0, bool allowEdit = true)
		{
			// The base version only clears the grid and still reports success.
			grid.Rows.Clear();
			return true;
		}

		internal void cleanupOwnDataGrid(DataGridView grid, int startRow = 0)
		{
		}

		/// <summary>
		/// provide the standard grid column descrioptions for a row index
		/// </summary>
		internal virtual void PopulateGridPropertyNames(DataGridView grid, int startRow = 0)
		{
			grid.Columns[1].HeaderText = OwnGridTitle;
			grid.Columns[0].HeaderText = OwnGridIndicator;

			var propRows = PropertyGridSetup();

			// Rows before startRow are kept for other sections. For example, 4 properties at
			// startRow 2 give 6 rows in total.
			grid.RowCount = propRows.Count + startRow;
			for (int i = 0; i < propRows.Count; i++)
			{
				(grid.Rows[startRow + i].Cells[0] as DataGridViewTextBoxCell).Value = propRows[i].Item2;
				// The header cell shows the title and carries the property key in Tag, so later
				// code can map a row back to its property.
				grid.Rows[startRow + i].Cells[0].Tag = propRows[i].Item1;
				grid.Rows[startRow + i].Cells[0].ReadOnly = true;

				// Only combo-box and check-box types replace the value cell; any other non-text
				// type leaves the grid's default cell in place.
				if (propRows[i].Item3 != typeof(DataGridViewTextBoxCell))
				{
					switch (propRows[i].Item3)
					{
						case Type t when t == typeof(DataGridViewComboBoxCell):
							grid.Rows[startRow + i].Cells[1] = new DataGridViewComboBoxCell();
							break;
						case Type t when t == typeof(DataGridViewCheckBoxCell):
							grid.Rows[startRow + i].Cells[1] = new DataGridViewCheckBoxCell();
							break;
					}
				}
			}
		}

		/// <summary>
		/// fill in the columns of the give row: dev entity class name followed by the contents of fields of
		/// the entity that are defined to be grid fields
		/// </summary>
		/// <param name="row"></param>
		/// <returns></returns>
		public virtual bool PopulateDataGridRow(DataGridViewRow row, int startColumn = 0)
		{
			return false;
		}

		/// <summary>
		/// return the property names and titles to be used for a property grid display of the 
		/// own properties of the entity.
		/// </summary>
		/// <returns></returns>
		internal virtual List<Tuple<string, string>> ownGridSetup() => throw new ArgumentException("ownGridSetup is not implemented in Entity");

		/// <summary>
		/// Turn the own grid setup into property rows that use text box cells
		/// </summary>
		/// <returns></returns>
		/// 
		internal virtual List<Tuple<string, string, Type>> PropertyGridSetup()
		{
			// The base ownGridSetup throws, so any entity shown in a property grid must override
			// it. Every row produced here uses a text box cell.
			var gridSetup = ownGridSetup();
			var propertyCells = new List<Tuple<string, string, Type>>(gridSetup.Count);

			foreach (var prop in gridSetup)
				propertyCells.Add(Tuple.Create(prop.Item1, prop.Item2, typeof(DataGridViewTextBoxCell)));

			return propertyCells;
		}
		/// <summary>
		/// The value cell at column 1 must be a DataGridViewTextBoxCell, or the cast yields null
		/// and setting Value throws. Editability is shown through the style of the indicator cell
		/// in column 0.
		/// </summary>
		protected void SetTextOwnGrid(DataGridView grid, int idx, string textValue, bool allowEdit = false, bool highlightCell = false)
		{
			grid.Rows[idx].Cells[1].ReadOnly = !allowEdit;
			grid.Rows[idx].Cells[0].Style = allowEdit ? GridEditableStyle : GridReadOnlyStyle;

			(grid.Rows[idx].Cells[1] as DataGridViewTextBoxCell).Value = textValue;

			// The highlight colours the whole row through its default style, not just the value
			// cell.
			if (highlightCell)
				grid.Rows[idx].DefaultCellStyle.BackColor = Color.LemonChiffon;
		}

		protected void SetComboOwnGrid(DataGridView grid, int idx, object dataSource, object val, bool allowEdit)
		{
			grid.Rows[idx].Cells[1].ReadOnly = !allowEdit;
			grid.Rows[idx].Cells[0].Style = allowEdit ? GridEditableStyle : GridReadOnlyStyle;

			// If the row was not set up with a combo cell, the value is shown as plain text
			// instead. In that case val must be non-null.
			if (!(grid.Rows[idx].Cells[1] is DataGridViewComboBoxCell cell))
				(grid.Rows[idx].Cells[1] as DataGridViewTextBoxCell).Value = val.ToString();
			else
			{
				cell.DataSource = dataSource;
				cell.Value = val;
			}
		}

		/**
		 *  common property values for all Entities
		 */
		public virtual string Name
		{
			get
			{
				// Every concrete entity must override Name, because the default VerboseName,
				// VerboseName2 and NameInContext all read it.
				throw new NotImplementedException("Entity class property 'Name'");
			}
		}
		public virtual string NameInContext(SoaEntity contextEntity, bool showDomainIfDeployment, bool addOwner=false) => Name;

		/**
		 *  Sort entities for display by their "sortSequence" (descending), 
		 *  or if that is equal, then by "verboseName2" (ascending)
		 */

		public virtual int SortSequence
		{
			get
			{
				return 0;
			}
		}

		/// <summary>
		/// This is set internally while a delete is in progress, so callers can skip work on an
		/// entity that is going away.
		/// </summary>
		internal bool m_deleting = false;
		public bool Deleting
        {
			get { return m_deleting; }
        }


		/// <summary>
		/// manage the collaboration information of entities
		/// </summary>
		protected Realm m_realm;
		public virtual Realm EntityRealm
		{
			get
			{
				return m_realm;
			}
		}


		/**
		 *  VerboseName might contain the name of a master object that the 
		 *  entity points to or uses
		 */

		public virtual string VerboseName
		{
			get
			{
				return Name;
			}
		}

		public virtual string VerboseName2
		{
			get
			{
				return Name;
			}
		}

		/**
		 *  return image index to use for tree display from master
		 *  default for a class is to use no image
		 */

		public virtual int ImageIndex
		{
			get
			{
				// -1 means no tree image.
				return -1;
			}
		}

		public virtual int SelectedImageIndex
		{
			get
			{
				return -1;
			}
		}


		/**
		 *  return the containment parent for this instance
		 */

		public virtual SoaEntity Parent
		{
			get
			{
				return null;
			}
		}


		/**
		 *  return the entity subtype for this instance
		 */


		public virtual SoaEntity Origin
		{
			get
			{
				return null;
			}
		}


		/**
		 *   IComparable support
		 */

		public virtual int CompareTo(Object obj)
		{
			// A null or non-Entity argument compares as equal (0) rather than throwing.
			if (obj == null)
				return 0;
			Entity otherEntity = obj as Entity;

			if (otherEntity != null)
			{
				if (SortSequence == otherEntity.SortSequence)
					return VerboseName2.CompareTo(otherEntity.VerboseName2);
				else
					return otherEntity.SortSequence - SortSequence;
			}

			return 0;
		}

		public virtual bool GetHosting(out HostingEntity hostingEntity)
		{
			hostingEntity = null;
			return false;
		}

		public virtual bool GetHosting(ServiceDomainEntity dom, out HostingEntity hostingEntity)
		{
			hostingEntity = null;
			return false;
		}

		public virtual string GetHostingEnvName()
		{
			return "N/A";
		}

		public virtual string GetHostingEnvName(ServiceDomainEntity dom)
		{
			return "N/A";
		}

		public virtual bool isEqual(Entity other, out string different)
		{
			different = string.Empty;
			// The base comparison is by reference only and never reports a difference text.
			return other == this;
		}

		public virtual string DisplayImageKey()
		{
			return "licq";
		}

		public virtual void Delete()
		{
			// Entities that can be removed must override Delete, because the base version always
			// throws.
			throw new System.Exception("Virtual method of Entity: 'Delete' invoked for an instance of " + this.GetType().ToString());
		}

		public virtual string DisplaySelectedImageKey()
		{
			// By default the selected image is the same as the normal one.
			return DisplayImageKey();
		}




		#region export property support
		public static List<PropertyInfo>  GetExportableProperties(Type type, Exportable exportType)
		{
			var exportable = new List<PropertyInfo>();
			// Only public instance properties are considered, and inherited ones are included.
			var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
			foreach (var prop in properties)
			{
				foreach (var attrib in prop.GetCustomAttributes(true))
				{
					if (attrib is ExportAttribute exportInfo)
					{
						// Every flag in exportType must be set on the attribute, not just one of
						// them. For example, asking for two flags skips a property marked with
						// only one of them.
						if ((exportInfo.Export & exportType) == exportType)
						{
							exportable.Add(prop);
						}
					}
				}
			}
			return exportable;
		}
		#endregion
	}
}
