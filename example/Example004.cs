// PLACEHOLDER (issue 6)
namespace Example
{
    public static class Example004
    {
        public static void Run() { }
    }
}
