/*
 * A cast member or director: a numeric id and a name.
 */
namespace Common.Torteno.Utilities.NetFlixAPI
{
    public struct JsonPerson
    {
        public int id;
        public string name;
    }
}
