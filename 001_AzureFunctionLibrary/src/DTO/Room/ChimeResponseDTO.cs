/*
 * Shapes the chime endpoint bodies: named files with descriptions, plain file lists and a single
 * file name, each inheriting the status and error fields.
 */
using AzureFunction.Library.DTO.Base;
using System.Collections.Generic;

namespace AzureFunction.Library.DTO.Room
{
    public class ChimeNameResponseDTO : ResponseDTO
    {
        public string container { get; set; }
        public List<ChimeNameDetailResponseDTO> files { get; set; }
    }

    /// <summary>
    /// This type does not derive from ResponseDTO; it only serves as an item in the files list.
    /// </summary>
    public class ChimeNameDetailResponseDTO
    {
        public string filename { get; set; }
        public string description { get; set; }
    }

    public class ChimesResponseDTO : ResponseDTO
    {
        public string container { get; set; }
        public List<string> files { get; set; }
    }

    public class ChimeDetailResponseDTO : ResponseDTO
    {
        public string filename { get; set; }
    }
}
