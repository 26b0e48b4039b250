using System.Collections.Generic;

namespace RaceAbsLogic.CNT
{
    /// <summary>
    /// The blocks of a PED file.
    /// </summary>
    public class DataBlocks : List<DataBlock>
    {
    }
}
