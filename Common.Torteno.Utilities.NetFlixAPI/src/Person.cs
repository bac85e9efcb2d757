namespace Common.Torteno.Utilities.NetFlixAPI
{
    public class Person
    {
        public Person(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
