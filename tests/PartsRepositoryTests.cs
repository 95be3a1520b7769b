/*
 * Tests the parts repository library on database files in a temporary folder. Template builds the
 * schema file a repository is created from, AddPipe adds a two-port pipe, and CreateCatalog fills
 * a fresh catalog with three pipes through it. Find picks a part by family name through a filter
 * string, and Families drains a query into the family names in result order, so results are
 * compared as ordered lists. Each test makes its own catalog and closes every repository it opens.
 */
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.PartsRepository.Catalog;
using Autodesk.ProcessPower.PartsRepository.Specification;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using Xunit;

namespace ProcessPower.Tests
{
    // Parts catalogs and specs (007) on the SQLite data cache, on files in a temp folder.
    public class PartsRepositoryTests : TempFolderTest
    {
        // The schema a repository reads: its descriptor, EngineeringItems (principal port columns marked PORTNAME)
        // with the part type Pipe, the Port table and the PartPort relationship.
        private string Template(string name, Type reptype)
        {
            // The file name is read back from db.Name after the changes are accepted, then the
            // database is closed so the path can be passed to a Create call as its template.
            PnPDatabase db = PnPDatabase.Create(Link(name));
            // Only the Type column of the descriptor gets a value, the repository class's full
            // name; the reopen test expects PartsRepository.Open to return a PipePartCatalog for a
            // catalog built from this template.
            PnPTable desc = new PnPTable("RepositoryDescriptor", db.Tables[PnPDatabase.PnPBase], false);
            foreach (string c in new[] { "Name", "RepositoryID", "Description", "Type", "ContentType", "Version", "OriginalVersion" })
                desc.Columns.Add(new PnPColumn(c, typeof(string), 255));
            db.Tables.Add(desc);
            PnPTable items = new PnPTable(PartsRepository.EngineeringItemsTableName, db.Tables[PnPDatabase.PnPBase], false);
            items.Columns.Add(new PnPColumn(PartsRepository.PartFamilyGuid, typeof(Guid), -1));
            items.Columns.Add(new PnPColumn(PartsRepository.PartGuid, typeof(Guid), -1));
            foreach (string c in new[] { PartsRepository.PartFamilyName, PartsRepository.LongDescription, "ContentDomain", "ContentGeometryTemplate", "ContentGeometryParamDefinition", Part.LengthUnitPropertyName, "WeightUnit" })
                items.Columns.Add(new PnPColumn(c, typeof(string), 255));
            items.Columns.Add(new PnPColumn("Weight", typeof(double), -1));
            // Only the specification template gets the catalog-id column; the spec test reads it
            // back as SpecPart.CatalogId.
            if (reptype == typeof(PipePartSpecification))
                items.Columns.Add(new PnPColumn(PipePartSpecification.PropCatalogId, typeof(string), 255));
            PnPTable port = new PnPTable("Port", db.Tables[PnPDatabase.PnPBase], false);
            // EngineeringItems and Port get the same four port columns, each marked with the
            // PORTNAME attribute set to S.
            foreach (PnPTable t in new[] { items, port })
            {
                t.Columns.Add(new PnPColumn("PortName", typeof(string), 32));
                t.Columns.Add(new PnPColumn(PartsRepository.NominalDiameter, typeof(double), -1));
                t.Columns.Add(new PnPColumn(PartsRepository.NominalUnit, typeof(string), 8));
                t.Columns.Add(new PnPColumn(PartsRepository.EndCondition, typeof(string), 8));
                db.Tables.Add(t);
                foreach (string c in new[] { "PortName", PartsRepository.NominalDiameter, PartsRepository.NominalUnit, PartsRepository.EndCondition })
                    t.SetColumnAttribute(c, "PORTNAME", "S");
            }
            // Pipe derives from EngineeringItems, so pipe parts carry all its columns, port
            // columns included.
            db.Tables.Add(new PnPTable("Pipe", items, false));
            // PartPort joins one EngineeringItems row to many Port rows and carries a Name
            // property of up to 32 characters.
            PnPRelationshipType rt = new PnPRelationshipType(PartsRepository.PartPortRelationship);
            rt.RoleTypes.Add(new PnPRoleType("Part", PartsRepository.EngineeringItemsTableName, RoleCardinality.One));
            rt.RoleTypes.Add(new PnPRoleType("Port", "Port", RoleCardinality.Many));
            rt.Properties.Add(new PnPRelationshipProperty("Name", typeof(string), 32));
            db.RelationshipTypes.Add(rt);
            PnPRow row = desc.NewRow();
            row["Type"] = reptype.FullName;
            desc.Rows.Add(row);
            db.AcceptChanges();
            string file = db.Name;
            db.Close();
            return file;
        }

        /// <summary>
        /// Adds a Pipe with fresh family and part GUIDs and two ports of one inch size; S1 takes
        /// endType, S2 is always BV. For example AddPipe(cat, "Pipe B", 3, "FL") gives S1 3in FL
        /// and S2 3in BV.
        /// </summary>
        private static void AddPipe(PartsRepository rep, string family, double inch, string endType)
        {
            Part pipe = rep.NewPart("Pipe");
            pipe[PartsRepository.PartFamilyGuid] = Guid.NewGuid();
            pipe[PartsRepository.PartFamilyName] = family;
            pipe[PartsRepository.PartGuid] = Guid.NewGuid();
            foreach (string name in new[] { "S1", "S2" })
            {
                Port port = pipe.NewPort(name);
                port.NominalDiameter = new NominalDiameter("in", inch);
                port.EndCondition = name == "S1" ? endType : "BV";
                pipe.Ports.Add(port);
            }
            rep.AddPart(pipe);
        }

        // Pipe A 2" PL, Pipe B 3" FL, Pipe C 3" FL
        private PipePartCatalog CreateCatalog()
        {
            PipePartCatalog cat = PipePartCatalog.CreateCatalog("Cat", Link("cat.pcat"), Template("cat.dcf", typeof(PipePartCatalog)));
            AddPipe(cat, "Pipe A", 2, "PL");
            AddPipe(cat, "Pipe B", 3, "FL");
            AddPipe(cat, "Pipe C", 3, "FL");
            return cat;
        }

        /// <summary>
        /// Returns the first part whose family long description equals family as written into the
        /// filter; NextPart yields null when nothing matches.
        /// </summary>
        private static Part Find(PartsRepository rep, string family)
        {
            return rep.SelectParts("Pipe", "PartFamilyLongDesc='" + family + "'").NextPart();
        }

        private static List<string> Families(PartQueryResults res)
        {
            List<string> names = new List<string>();
            // NextPart returns null once the results run out, which ends the loop.
            for (Part p = res.NextPart(); p != null; p = res.NextPart())
                names.Add((string)p[PartsRepository.PartFamilyName]);
            return names;
        }

        [Fact]
        public void CatalogIsReopenedAndQueriedByFilterSizeAndEndType()
        {
            PipePartCatalog cat = CreateCatalog();
            string file = cat.Database.Name;
            // The catalog is closed so it is reopened from its file through the general Open call.
            cat.Close();

            PartsRepository rep = PartsRepository.Open(file);
            Assert.IsType<PipePartCatalog>(rep);
            Assert.Equal("Cat", rep.Name);
            Part b = Find(rep, "Pipe B");
            Assert.IsType<CatalogPart>(b);
            Assert.Equal(2, b.Ports.Count);
            // Pipe B's NominalDiameter matches the 3in size both its ports were given.
            Assert.Equal(new NominalDiameter("in", 3), b.NominalDiameter);
            Assert.Equal(new[] { "Pipe A" }, Families(rep.SelectParts("Pipe", new NominalDiameter("in", 2))));
            // 3in with FL matches Pipe B and Pipe C, whose S1 is FL while S2 is BV; 3in with PL
            // matches nothing, as the only PL pipe, Pipe A, is 2in.
            Assert.Equal(new[] { "Pipe B", "Pipe C" }, Families(rep.SelectParts("Pipe", new NominalDiameter("in", 3), "FL")));
            Assert.Empty(Families(rep.SelectParts("Pipe", new NominalDiameter("in", 3), "PL")));
            rep.Close();
        }

        [Fact]
        public void WeightInLowerCaseKilogramsIsKeptForMetricUnits()
        {
            PipePartCatalog cat = CreateCatalog();
            Part a = Find(cat, "Pipe A");
            // With a metric length unit and the weight unit written as lower-case kg, converting
            // from mm to mm must leave Weight at 10.0.
            a[Part.LengthUnitPropertyName] = NominalDiameter.Metric;
            a["WeightUnit"] = "kg";
            a["Weight"] = 10.0;
            a.TransformPropertiesToUnits(Units.Mm, Units.Mm);
            Assert.Equal(10.0, a["Weight"]);
            cat.Close();
        }

        [Fact]
        public void SpecPackageKeepsPartsPrioritiesBranchTableAndNotesWhenReopenedReadOnly()
        {
            PipePartCatalog cat = CreateCatalog();
            string pkg = Path.Combine(m_dir, "CS300.pspx");
            PipePartSpecification spec = PipePartSpecification.CreateSpecificationPackage("CS300", pkg, Template("spec.dcf", typeof(PipePartSpecification)));
            Assert.False(spec.IsReadOnly);
            foreach (string family in new[] { "Pipe B", "Pipe C" })
                spec.AddPart(spec.NewPartFromCatalogPart((CatalogPart)Find(cat, family)));
            // The 3in Pipe priority lists Pipe C before Pipe B, and the query on the reopened
            // package returns them in that order, not the order they were added.
            PartTypeUsePriority priority = new PartTypeUsePriority("Pipe", new NominalDiameter("in", 3));
            foreach (string family in new[] { "Pipe C", "Pipe B" })
                priority.PartFamilyUseOrder.Add(new SpecPartReference("Pipe", family, Find(spec, family).PartFamilyID));
            spec.PartPriorities.PartUsePriorites.Add(priority);
            // Header 3in, branch 2in; a header smaller than its branch is refused, as the last
            // check of this test shows.
            spec.BranchTable.Items.Add(new BranchTableItem(new NominalDiameter("in", 3), new NominalDiameter("in", 2), "Tee"));
            spec.Notes.Add(new GroupNote("Pipe", "Seamless only"));
            spec.AcceptChanges();
            spec.Close();
            cat.Close();

            // Opened with false, the package comes back read-only, so AcceptChanges throws with
            // ErrorStatus.ReadOnlySpecification.
            PipePartSpecification ro = PipePartSpecification.OpenSpecification(pkg, false);
            Assert.True(ro.IsReadOnly);
            Assert.Equal("CS300", ro.Name);
            Assert.Equal("Cat", ((SpecPart)Find(ro, "Pipe B")).CatalogId);
            Assert.Equal(new[] { "Pipe C", "Pipe B" }, Families(ro.SelectParts("Pipe", string.Empty)));
            Assert.Equal("Tee", ro.BranchTable.Items[0].PartType);
            Assert.Equal(new NominalDiameter("in", 2), ro.BranchTable.Items[0].BranchSize);
            Assert.Equal("Seamless only", ro.Notes["Pipe"].Note);
            PartRepositoryException e = Assert.Throws<PartRepositoryException>(() => ro.AcceptChanges());
            Assert.Equal(ErrorStatus.ReadOnlySpecification, e.ErrorCode);
            Assert.Equal("The specification is read-only.", e.Message);
            ro.Close();

            // The rule is enforced in the BranchTableItem constructor itself, with no
            // specification involved: a 2in header against a 3in branch throws
            // HeaderLessThanBranch.
            e = Assert.Throws<PartRepositoryException>(() => new BranchTableItem(new NominalDiameter("in", 2), new NominalDiameter("in", 3), "Tee"));
            Assert.Equal(ErrorStatus.HeaderLessThanBranch, e.ErrorCode);
        }

        [Fact]
        public void NominalDiameterParsesConvertsAndDisplaysThroughMap()
        {
            string csv = Path.Combine(m_dir, "NominalDiameterMap.csv");
            // Two rows map 2in, shown as 2", to its alternative 50mm DN50 and back; the third
            // row's value x is not a number, and the map counts two entries, so that row is not
            // taken in.
            File.WriteAllText(csv, "NominalSizeValue,NominalSizeUnit,NominalSizeDisplay,AlternativeSizeValue,AlternativeSizeUnit,AlternativeSizeDisplay,UserDefinedDisplay,SizeId,Scope\n" +
                "2,in,\"2\"\"\",50,mm,DN50,,1,0\n50,mm,DN50,2,in,\"2\"\"\",,2,0\nx,in,bad,,,,,,\n");
            var map = new NominalDiameterMap(csv);
            Assert.Equal(2, map.Count);

            NominalDiameter mm = NominalDiameter.FromDisplayString(map, "50mm");
            Assert.Equal(Units.Mm, mm.EUnits);
            Assert.Equal(50.0, mm.Value);
            NominalDiameter inch = NominalDiameter.FromDisplayString(map, "2in");
            Assert.Equal(new NominalDiameter("in", 2), inch);
            // Display strings parse through the map too: 2" and DN50 (2in) both give 2in.
            Assert.Equal(inch, NominalDiameter.FromDisplayString(map, "2\""));
            Assert.Equal(inch, NominalDiameter.FromDisplayString(map, "DN50 (2in)"));
            // An unreadable string makes TryParse return false, while FromDisplayString throws
            // FormatException on an unclosed parenthesis.
            Assert.False(NominalDiameter.TryParse("two", map, out _));
            Assert.Throws<FormatException>(() => NominalDiameter.FromDisplayString(map, "2 (x"));

            // With Units.Mm and true, 2in shows its alternative display first and its own in
            // parentheses, DN50 (2"); 3in has no map row and displays as 3in.
            Assert.Equal("DN50 (2\")", inch.ToDisplayString(map, Units.Mm, true));
            Assert.Equal(mm, inch.GetAlternativeND(map));
            Assert.Equal("3in", new NominalDiameter("in", 3).ToDisplayString(map, Units.Mm, false));
            Assert.Equal(25.4, NominalDiameter.GetScale(Units.Inch, Units.Mm));
            // A map file that does not exist is refused by the constructor with
            // PartRepositoryException.
            Assert.Throws<PartRepositoryException>(() => new NominalDiameterMap(Path.Combine(m_dir, "none.csv")));
        }

        [Fact]
        public void LongDescriptionStyleFormulaIsEvaluatedForPart()
        {
            PipePartCatalog cat = CreateCatalog();
            LongDescriptionStyles styles = new LongDescriptionStyles();
            LongDescriptionStyle style = new LongDescriptionStyle("Std");
            styles.Add(style);
            // LDItem takes a prefix, a property and a suffix, and || joins the items. For Pipe B
            // the result is PIPE Pipe B, FL: the prefixed family name with its comma, then the end
            // type FL, while the third item adds nothing, not even its LD= prefix.
            style.AddFormula(PartsRepository.EngineeringItemsTableName,
                "LDItem('PIPE ', PartFamilyLongDesc, ', ') || LDItem('', EndType, '') || LDItem('LD=', PartSizeLongDesc, '')");
            string file = Path.Combine(m_dir, "styles.xml");
            // The styles are written to XML and read back, so the formula that runs comes from the
            // file; the one kept for EngineeringItems is found for the derived Pipe type.
            styles.ToXmlFile(file);

            LongDescriptionFormula formula = LongDescriptionStyles.FromXmlFile(file)["Std"].FindFormulaForPartType(cat, "Pipe");
            Assert.Equal("PIPE Pipe B, FL", formula.Execute(Find(cat, "Pipe B")));
            // Prepare checks a formula against the repository: an unknown property and an LDItem
            // call with two arguments both throw PnPExpressionException.
            Assert.Throws<PnPExpressionException>(() => new LongDescriptionFormula("Pipe", "NoSuchProperty").Prepare(cat));
            Assert.Throws<PnPExpressionException>(() => new LongDescriptionFormula("Pipe", "LDItem('', EndType)").Prepare(cat));
            cat.Close();
        }

        [Fact]
        public void MergerComparesTwoCatalogsAndMergesDifference()
        {
            PipePartCatalog cat = CreateCatalog();
            PipePartCatalog copy = PipePartCatalog.CreateCopy("Copy", Link("copy.pcat"), cat);
            Find(copy, "Pipe B")[PartsRepository.LongDescription] = "Pipe B, seamless";
            copy.AcceptChanges();

            // Both sources match Pipe parts by PartGuid and compare only the long description and
            // end condition columns.
            StringCollection cols = new StringCollection { PartsRepository.LongDescription, PartsRepository.EndCondition };
            PartsMerger merger = new PartsMerger(new RepositoryPartsSource(cat, "Pipe", PartsRepository.PartGuid, true, cols),
                                                 new RepositoryPartsSource(copy, "Pipe", PartsRepository.PartGuid, true, cols));
            // The deep compare finds the one changed value, with Value2 from the second source,
            // the copy; the shallow compare also reports one difference.
            ColumnValueDifference[] diffs = merger.ComparePartsDeep();
            Assert.Single(diffs);
            Assert.Equal("Pipe B, seamless", diffs[0].Value2);
            Assert.Single(merger.ComparePartsShallow());

            // Merging into Target1 writes the copy's value into the first catalog; once it is
            // accepted there, a new deep compare finds nothing.
            merger.MergeDifferences(diffs, CompareTarget.Target1);
            cat.AcceptChanges();
            Assert.Equal("Pipe B, seamless", Find(cat, "Pipe B")[PartsRepository.LongDescription]);
            Assert.Empty(merger.ComparePartsDeep());
            copy.Close();
            cat.Close();
        }

        [Fact]
        public void DatabaseAndSpecOperationsAreReverted()
        {
            PipePartCatalog cat = CreateCatalog();
            List<byte[]> ops = new List<byte[]>();
            // The buffers are collected in the order the operations occur, so they can be reverted
            // newest first.
            cat.OperationOccurred += (s, a) => ops.Add(a.Buffer);
            Find(cat, "Pipe A")[PartsRepository.LongDescription] = "edited";
            cat.AcceptChanges();
            Assert.NotEmpty(ops);
            // Reverting from the last buffer back to the first undoes later changes before earlier
            // ones; each catalog revert reports DatabaseOp.
            for (int i = ops.Count - 1; i >= 0; i--)
                Assert.Equal(RepositoryOperationOccurredEventArgs.DatabaseOp, cat.RevertOperation(ops[i]).OpCode);
            cat.AcceptChanges();
            // The long description is DBNull again, the value AddPipe left, as it never sets that
            // column.
            Assert.Equal(DBNull.Value, Find(cat, "Pipe A")[PartsRepository.LongDescription]);
            cat.Close();

            string pkg = Path.Combine(m_dir, "CS150.pspx");
            PipePartSpecification spec = PipePartSpecification.CreateSpecificationPackage("CS150", pkg, Template("spec.dcf", typeof(PipePartSpecification)));
            // The alias, part and priority are set before the handler is subscribed, so they are
            // not recorded; after the reverts the Tube alias and the priority object remain.
            spec.SpecSettings.AliasNames.Add(new AliasName("Pipe", "Tube"));
            AddPipe(spec, "Pipe B", 3, "FL");
            PartTypeUsePriority priority = new PartTypeUsePriority("Pipe", new NominalDiameter("in", 3));
            spec.PartPriorities.PartUsePriorites.Add(priority);
            ops.Clear();
            spec.OperationOccurred += (s, a) => ops.Add(a.Buffer);
            spec.SpecSettings.AliasNames["Pipe"].Alias = "Tubing";
            spec.SpecSettings.AliasNames.Add(new AliasName("Elbow", "Bend"));
            spec.SpecSettings.AliasNames.Remove("Pipe");
            spec.Notes.Add(new GroupNote("Pipe", "Seamless only"));
            spec.BranchTable.Items.Add(new BranchTableItem(new NominalDiameter("in", 3), new NominalDiameter("in", 2), "Tee"));
            // UpdatePartUsePriority puts Pipe B into the 3in priority; with the alias change,
            // alias add, alias remove, note and branch item this makes six recorded operations.
            spec.UpdatePartUsePriority(Find(spec, "Pipe B"));
            Assert.Equal("Pipe B", priority.PartFamilyUseOrder[0].PartFamilyName);
            Assert.Equal(6, ops.Count);
            // Reverting newest first restores alias Tube, drops the Elbow alias, the note, the
            // branch item and the priority entry; the reverts add no buffers, so the count stays
            // six.
            for (int i = ops.Count - 1; i >= 0; i--)
                Assert.IsType<PipeSpecOperationOccurredEventArgs>(spec.RevertOperation(ops[i]));
            Assert.Equal("Tube", spec.SpecSettings.AliasNames.GetAlias("Pipe"));
            Assert.False(spec.SpecSettings.AliasNames.HasAlias("Elbow"));
            Assert.Empty(spec.Notes);
            Assert.Empty(spec.BranchTable.Items);
            Assert.Empty(priority.PartFamilyUseOrder);
            Assert.Equal(6, ops.Count);
            spec.Close();
        }
    }
}
