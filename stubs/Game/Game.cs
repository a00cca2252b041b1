// Stand-in for the game: records the arguments it was started with in its working folder, and exits.
static class Game {static void Main(string[] args){System.IO.File.WriteAllText("arguments.txt",string.Join(" ",args));}}
