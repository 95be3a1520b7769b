/*
 * Compares two parts sources and copies differing values from one side to the other.
 * ComparePartsDeep walks the part cursors of both sources, and ComparePartsShallow walks their row
 * arrays. Each does a merge walk on each source's key column, advancing whichever side has the
 * smaller key, so matching only works when both sources yield ascending keys. On equal keys,
 * columns are paired by position in the two ColumnNames lists, and CompareValues decides which
 * pairs become a ColumnValueDifference. MergeDifferences then writes the opposite side's values
 * into the parts of the chosen target.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.PartsRepository
{
	public class PartsMerger
	{
		/// <summary>
		/// Left and right sources, set once in the constructor and exposed as Target1 and Target2.
		/// </summary>
		private PartsSource m_ref1;
		private PartsSource m_ref2;

		public PartsMerger(PartsSource ref1, PartsSource ref2) {m_ref1=ref1;m_ref2=ref2;}
		public PartsSource Target1 {get {return m_ref1;}}
		public PartsSource Target2 {get {return m_ref2;}}

		/// <summary>
		/// IsGeometryProperty matches these column names case-insensitively; the deep walk compares
		/// them even when the parts' PropertyNames lack them.
		/// </summary>
		internal static string GeometryDomainProp = "ContentDomain";
		internal static string GeometryNameProp = "ContentGeometryTemplate";
		internal static string GeometryDefinitionProp = "ContentGeometryParamDefinition";

		/// <summary>
		/// A null or empty name is never a geometry column.
		/// </summary>
		private bool IsGeometryProperty(string propName)
		{
			if (string.IsNullOrEmpty(propName))
				return false;

			if (string.Compare(propName, GeometryDomainProp, System.StringComparison.OrdinalIgnoreCase) == 0 ||
				string.Compare(propName, GeometryNameProp, System.StringComparison.OrdinalIgnoreCase) == 0 ||
				string.Compare(propName, GeometryDefinitionProp, System.StringComparison.OrdinalIgnoreCase) == 0)
				return true;

			return false;
		}

		/// <summary>
		/// Throws if either target is null or if neither has a unique key. After a match, only the
		/// non-unique side advances, so duplicate keys there are each compared against the same
		/// unique part. Both cursors are disposed in finally, even when an exception escapes.
		/// </summary>
		public ColumnValueDifference[] ComparePartsDeep()
		{
			PartQueryResults part1=null;
			PartQueryResults part2=null;

			ArrayList diff = new ArrayList();
			try
			{					
				PartsSource p=Target1;
				PartsSource q=Target2;
				if (p==null || q==null)
					throw new Exception("Both targets must be of PartsSource type");
				if (!p.IsKeyUnique && !q.IsKeyUnique)
					throw new Exception("At least one target must define a unique key");

				part1 = p.SelectParts();
				part2 = q.SelectParts();
				Part pt1 = part1.NextPart();
				Part pt2 = part2.NextPart();
				while(pt1!=null && pt2!=null)
				{
					object key1 = pt1[Target1.KeyColumn];
					object key2 = pt2[Target2.KeyColumn];

					// A part with a null key can't be matched, so it is skipped on its own side;
					// the left is checked first and only one side moves per pass.
					if (key1 is System.DBNull)
					{
						pt1 = part1.NextPart();
						continue;
					}
					else if (key2 is System.DBNull)
					{
						pt2 = part2.NextPart();
						continue;
					}

					IComparable comp1 = key1 as IComparable;
					IComparable comp2 = key2 as IComparable;

					// A key that isn't IComparable ends the whole walk, returning the differences
					// found so far.
					if (comp1==null)
						break;
					if (comp2==null)
						break;

					// Example: left key 5 and right key 3 give a positive result, so the right
					// cursor moves on until its key reaches or passes 5.
					int compResult = comp1.CompareTo(comp2);
					if (compResult > 0)
						pt2 = part2.NextPart();
					else if (compResult < 0)
						pt1 = part1.NextPart();
					else
					{
						//sync the columns
						int len = Math.Min(Target1.ColumnNames.Count, Target2.ColumnNames.Count);
						// Columns pair by index, so ColumnNames[i] on both sides must name the
						// same property; the extra columns of the longer list are never compared.
						for(int i=0; i<len; i++)
						{
							string p1ColName = Target1.ColumnNames[i];
							string p2ColName = Target2.ColumnNames[i];

							// Port columns are compared port by port, finding the right part's
							// port by the left port's name.
							if (p.IsPortProperty(p1ColName))
							{
								foreach(Port pt in pt1.Ports)
								{
									//find the corresponding port
									string portName = pt.Name;

									Port corresponding = pt2.Ports[portName];
									
									object value1 = pt[p1ColName];
									object value2 = corresponding[p2ColName];

									// CompareValues returns true when the values differ, so a true
									// result records a difference tagged with the port name.
									if (this.CompareValues(value1, value2))
									{
										ColumnValueDifference colDiff = new ColumnValueDifference(pt1.PartId, pt2.PartId, portName, p1ColName, p2ColName, value1, value2);
										diff.Add(colDiff);
									}
								}
							}
							else if (IsGeometryProperty(p1ColName) || (pt1.PropertyNames.Contains(p1ColName) && pt2.PropertyNames.Contains(p2ColName))) 
							{
								// Reached for geometry columns, or for other columns when both
								// parts expose them; a column missing from either part is skipped.
								object value1 = pt1[p1ColName];
								object value2 = pt2[p2ColName];

								if (this.CompareValues(value1, value2))
								{
									ColumnValueDifference colDiff = new ColumnValueDifference(pt1.PartId, pt2.PartId, string.Empty, p1ColName, p2ColName, value1, value2);
									diff.Add(colDiff);
								}
							}
						}
						// When both keys are unique, both sides move. Otherwise, only the
						// non-unique side moves so the unique part stays for its next duplicate.
						// The earlier check rules out neither side being unique.
						if (p.IsKeyUnique && q.IsKeyUnique)
						{
							pt2 = part2.NextPart();
							pt1 = part1.NextPart();
						}
						else if (q.IsKeyUnique)
							pt1 = part1.NextPart();
						else if (p.IsKeyUnique)
							pt2 = part2.NextPart();
					}
				}
			}
			finally
			{
				// The cursors may still be null if the target check or SelectParts threw.
				if (part1!=null)
					part1.Dispose();
				if (part2!=null)
					part2.Dispose();
			}

			// The result is empty when no matched column differs.
			return diff.ToArray(typeof(ColumnValueDifference)) as ColumnValueDifference[];
		}

		/// <summary>
		/// Runs the same merge walk as ComparePartsDeep over PnPRow arrays, with no key-uniqueness
		/// check, no ports and no property-presence test. After a match, both sides advance, and
		/// ReleaseRows hands both arrays back in finally.
		/// </summary>
		public ColumnValueDifference[] ComparePartsShallow()
		{
			PnPRow[] rows1 = null;
			PnPRow[] rows2 = null;
			ArrayList diff = new ArrayList();

			try
			{
				rows1 = Target1.SelectRows();
				rows2 = Target2.SelectRows();

				IEnumerator enumerator1 = rows1.GetEnumerator();
				IEnumerator enumerator2 = rows2.GetEnumerator();

				PnPRow x = null;
				PnPRow y = null;

				if (enumerator1.MoveNext())
					x = enumerator1.Current as PnPRow;
				else
					x = null;
				if (enumerator2.MoveNext())
					y = enumerator2.Current as PnPRow;
				else
					y = null;

				while (x!=null && y!=null)
				{
					// bNullOp marks a pass that skipped a null-key row. Both sides can skip in one
					// pass, and the key comparison waits for the next pass so the new rows are
					// rechecked first.
					bool bNullOp = false;

					if (x.IsNull((Target1.KeyColumn)))
					{
						if (enumerator1.MoveNext())
							x = enumerator1.Current as PnPRow;
						else
							x = null;
						bNullOp = true;
					}

					if (y.IsNull(Target2.KeyColumn))
					{
						if (enumerator2.MoveNext())
							y = enumerator2.Current as PnPRow;
						else
							y = null;
						bNullOp = true;
					}

					if (bNullOp==false)
					{
                        object k1 = x[Target1.KeyColumn];
                        object k2 = y[Target2.KeyColumn];

                        IComparable comp1 = k1 as IComparable;
                        IComparable comp2 = k2 as IComparable;

                        // A key that isn't IComparable stops the walk, keeping the differences
                        // found so far.
                        if (comp1 == null)
                            break;
                        if (comp2 == null)
                            break;

                        int compResult = comp1.CompareTo(comp2);
						if (compResult>0)
						{//the key on left (x) is greater than the key on the right. Advance the right to the next one.
							if (enumerator2.MoveNext())
								y = enumerator2.Current as PnPRow;
							else
								y = null;
						}
						else if (compResult<0)
						{//the key on the left is smaller. Advance the left to the next key.
							if (enumerator1.MoveNext())
								x = enumerator1.Current as PnPRow;
							else
								x = null;
						}
						else
						{
							
							{//they are equal, look for changes - sync the columns
								int len = Math.Min(Target1.ColumnNames.Count, Target2.ColumnNames.Count);
								for(int i=0; i<len; i++)
								{
									string p1ColName = Target1.ColumnNames[i];
									string p2ColName = Target2.ColumnNames[i];

									// Null cells are read as DBNull so that CompareValues can
									// treat a null cell and an empty string as equal.
									object value1 = DBNull.Value;
									object value2 = DBNull.Value;

									if (x.IsNull(p1ColName)==false)
										value1 = x[p1ColName];
									if (y.IsNull(p2ColName) == false)
										value2 = y[p2ColName];

									if (this.CompareValues(value1, value2))
									{
										ColumnValueDifference colDiff = new ColumnValueDifference(x.RowId, y.RowId, string.Empty, p1ColName, p2ColName, value1, value2);
										diff.Add(colDiff);
									}
								}
							}

							// Both sides advance after a match, so a duplicate key on one side
							// pairs with the next row of the other side.
							if (enumerator2.MoveNext())
								y = enumerator2.Current as PnPRow;
							else
								y = null;
							if (enumerator1.MoveNext())
								x = enumerator1.Current as PnPRow;
							else
								x = null;
						}//they are equal
					}//not a null operation
				}//while	
			}
			finally
			{
				Target1.ReleaseRows(rows1);
				Target2.ReleaseRows(rows2);
			}

			return diff.ToArray(typeof(ColumnValueDifference)) as ColumnValueDifference[];
		}

		/// <summary>
		/// Returns true when the values differ. DBNull equals DBNull or an empty string, and DBNull
		/// against anything else differs. Two non-null values differ only if both are IComparable
		/// and CompareTo is nonzero; other values count as equal. Example: DBNull and "" give
		/// false, DBNull and 0 give true.
		/// </summary>
		private bool CompareValues(object v1, object v2)
		{
			bool bValuesAreDifferent = false;

			if (v1 is System.DBNull && v2 is System.DBNull)
				return false;

			if ((v1 is System.DBNull) && (v2.GetType().Equals(typeof(System.String)) && string.IsNullOrEmpty((string)v2)))
				return false;

			if ((v2 is System.DBNull) && (v1.GetType().Equals(typeof(System.String)) && string.IsNullOrEmpty((string)v1)))
				return false;

			if (v1 is System.DBNull)
				bValuesAreDifferent = true;
			else if (v2 is System.DBNull)
				bValuesAreDifferent = true;
			else
			{
				IComparable comp1 = v1 as IComparable;
				IComparable comp2 = v2 as IComparable;

				if (comp1!=null && comp2!=null)
				{
					if (comp1.CompareTo(comp2)!=0)
						bValuesAreDifferent = true;
				}
			}
	
			return bValuesAreDifferent;
		}

		/// <summary>
		/// For Target1, writes Value2 into ColumnName1 of PartId1; otherwise it writes Value1 into
		/// ColumnName2 of PartId2. Part ids are first gathered without duplicates, so each part is
		/// loaded once by SelectPartsByIds, and then every difference is applied to its loaded
		/// part.
		/// </summary>
		public void MergeDifferences(ColumnValueDifference[] diffs, CompareTarget ctarget)
		{
			// Serves as a set of the ids already queued; the values are unused.
			Dictionary<int, int> partIdsVisited = new Dictionary<int, int>();

			PnPRowIdArray rowIds = new PnPRowIdArray();			
			PartsSource ps = null;

			if (ctarget == CompareTarget.Target1)
				ps = Target1;
			else
				ps = Target2;

			foreach (ColumnValueDifference colDiff in diffs)
			{
				int partId = -1;
				if (ctarget == CompareTarget.Target1)
					partId = colDiff.PartId1;
				else
					partId = colDiff.PartId2;

				if (partIdsVisited.ContainsKey(partId)==false)
				{
					rowIds.AddLast(partId);
					partIdsVisited.Add(partId, 0);
				}
			}

			Dictionary<int,Part> idToPartMap = new Dictionary<int,Part>();
			foreach(Part p in ps.SelectPartsByIds(rowIds))
				idToPartMap[p.PartId] = p;

			foreach (ColumnValueDifference colDiff in diffs)
			{
				int destPartId = -1;
				string destColumnName = null;
				object destColumnValue = null;

				string portName = colDiff.PortName;

				if (ctarget == CompareTarget.Target1)
				{
					destPartId = colDiff.PartId1;
					destColumnName = colDiff.ColumnName1;
					destColumnValue = colDiff.Value2;
				}
				else
				{
					destPartId = colDiff.PartId2;
					destColumnName = colDiff.ColumnName2;
					destColumnValue = colDiff.Value1;
				}

				Part targetPart = null;
				// A difference whose part the query didn't return is skipped.
				if (idToPartMap.TryGetValue(destPartId, out targetPart))
				{
					// Port differences go to the named port. Any exception from an assignment is
					// swallowed, and the next difference is still applied.
					try
					{
						if (string.IsNullOrEmpty(portName))
							targetPart[destColumnName] = destColumnValue;
						else
						{
							targetPart.Ports[portName][destColumnName]=destColumnValue;
						}
					}
					catch
					{
					}
				}
			}
		}
	}
}
