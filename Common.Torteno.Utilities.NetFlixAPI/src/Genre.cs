/*
 * Holds one genre read from the all-genres page: a number, its text form, an optional parent
 * number and parent text, and a display name. Fields are set only by the constructors and read
 * through getter-only properties, so a Genre does not change after it is built.
 */
namespace Common.Torteno.Utilities.NetFlixAPI
{
    public class Genre
    {
        //
        // Local State
        //
        protected int id;
        protected int parentID;
        protected string idText = string.Empty;
        protected string parentIDText = string.Empty;
        protected string name = "";

        /// <summary>
        /// With this form, ParentID reads 0 and both ID_Text and ParentID_Text read as empty
        /// strings.
        /// </summary>
        public Genre(int id, string name)
        {
            this.id = id;
            this.name = name;
        }

        public Genre(int id, string idText, string name)
        {
            this.id = id;
            this.idText = idText;
            this.name = name;
        }

        /// <summary>
        /// GetGenres passes the subgenre's number here as id and the enclosing genre's number as
        /// parentID.
        /// </summary>
        public Genre(int id, string idText, int parentID, string parentIDText, string name)
        {
            this.id = id;
            this.idText = idText;
            this.parentID = parentID;
            this.parentIDText = parentIDText;
            this.name = name;
        }


        //
        // Properties
        public int ID
        {
            get
            {
                return id; 
            }
        }

        public string ID_Text
        {
            get
            {
                return idText; 
            }
        }

        public int ParentID
        {
            get 
            {
                return parentID; 
            }
        }

        public string ParentID_Text
        {
            get 
            {
                return parentIDText; 
            }
        }

        public string Name
        {
            get 
            {
                return name; 
            }
        }

    }
}
