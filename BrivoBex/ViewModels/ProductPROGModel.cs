using System.Collections.Generic;

namespace BrivoBex.ViewModels
{
    /// <summary>
    /// One chip family of ProductPROG.xml, ProductLINK.xml or ProductProgrammer.xml: its name,
    /// its Number ("0" is selected by default), its Sequence and its chips.
    /// </summary>
    public class ProductPROGModel
    {
        public string Type { get; set; }
        public string Number { get; set; }
        public string Sequence { get; set; }
        public List<CoordsChip> Chips { get; set; }
    }

    /// <summary>
    /// A chip of a family: its name and the index that the PROG/Programmer box knows it by.
    /// </summary>
    public class CoordsChip
    {
        public string Name { get; set; }
        public string Index { get; set; }
    }
}
