// PLACEHOLDER (issue 5)
namespace Example
{
    public static class Example005
    {
        public static void Run() { }
    }
}
