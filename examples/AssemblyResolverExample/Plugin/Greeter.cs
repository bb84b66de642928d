/*
 * Returns a greeting that names the file its assembly was loaded from.
 */
namespace ExamplePlugin
{
    public static class Greeter
    {
        public static string Hello() { return "Hello from " + typeof(Greeter).Assembly.Location; }
    }
}
