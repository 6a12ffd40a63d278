namespace DiscImageStudio.Tests;
public class PlaceholderTests { [Fact] public void Builds() { } }
