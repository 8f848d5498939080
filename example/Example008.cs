// PLACEHOLDER (issue 2)
namespace Example
{
    public static class Example008
    {
        public static void Run() { }
    }
}
