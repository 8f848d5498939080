// PLACEHOLDER (issue 3)
namespace Example
{
    public static class Example007
    {
        public static void Run() { }
    }
}
