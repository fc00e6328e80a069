/*
 * Wraps the list of library game headers. It has one constructor for building a response and a
 * parameterless one for deserialization.
 */
using System.Collections.Generic;

namespace NORRARO.WebAPI.Contracts.DTO.Responses.Library
{
    public class LibraryGameHeaderListDTO
    {
        /// <summary>
        /// A single static instance shared by every caller, including its list. Adding to that list
        /// changes what every later user of EmptyList sees.
        /// </summary>
        public static LibraryGameHeaderListDTO EmptyList = new LibraryGameHeaderListDTO(new List<LibraryGameHeaderDTO>());

        public List<LibraryGameHeaderDTO> LibraryGameHeaderList { get; set; }

        public LibraryGameHeaderListDTO(List<LibraryGameHeaderDTO> list)
        {
            LibraryGameHeaderList = list;
        }

        //For deserialization
        public LibraryGameHeaderListDTO()
        {

        }
    }
}
