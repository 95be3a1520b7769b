using Autodesk.ProcessPower.PartsRepository;
using System;
using System.IO;
using Xunit;

namespace ProcessPower.Tests
{
    public class PartsRepositoryTests : IDisposable
    {
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "PartsRepositoryTests_" + Guid.NewGuid().ToString("N"));

        public PartsRepositoryTests() { Directory.CreateDirectory(m_dir); }
        public void Dispose() { Directory.Delete(m_dir, true); }

        [Fact]
        public void NominalDiameterParsesConvertsAndDisplaysThroughMap()
        {
            string csv = Path.Combine(m_dir, "NominalDiameterMap.csv");
            File.WriteAllText(csv, "NominalSizeValue,NominalSizeUnit,NominalSizeDisplay,AlternativeSizeValue,AlternativeSizeUnit,AlternativeSizeDisplay,UserDefinedDisplay,SizeId,Scope\n" +
                "2,in,\"2\"\"\",50,mm,DN50,,1,0\n50,mm,DN50,2,in,\"2\"\"\",,2,0\nx,in,bad,,,,,,\n");
            var map = new NominalDiameterMap(csv);
            Assert.Equal(2, map.Count);

            NominalDiameter mm = NominalDiameter.FromDisplayString(map, "50mm");
            Assert.Equal(Units.Mm, mm.EUnits);
            Assert.Equal(50.0, mm.Value);
            NominalDiameter inch = NominalDiameter.FromDisplayString(map, "2in");
            Assert.Equal(new NominalDiameter("in", 2), inch);
            Assert.Equal(inch, NominalDiameter.FromDisplayString(map, "2\""));
            Assert.Equal(inch, NominalDiameter.FromDisplayString(map, "DN50 (2in)"));
            Assert.False(NominalDiameter.TryParse("two", map, out _));
            Assert.Throws<FormatException>(() => NominalDiameter.FromDisplayString(map, "2 (x"));

            Assert.Equal("DN50 (2\")", inch.ToDisplayString(map, Units.Mm, true));
            Assert.Equal(mm, inch.GetAlternativeND(map));
            Assert.Equal("3in", new NominalDiameter("in", 3).ToDisplayString(map, Units.Mm, false));
            Assert.Equal(25.4, NominalDiameter.GetScale(Units.Inch, Units.Mm));
            Assert.Equal(1, new NominalDiameter("in", 3).CompareTo(inch));
            Assert.Throws<PartRepositoryException>(() => new NominalDiameterMap(Path.Combine(m_dir, "none.csv")));
        }
    }
}
