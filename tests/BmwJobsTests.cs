using Xunit;

// Задания BMW через EDIABAS: каждое — со страницы (/api/run), как их запускает пользователь, на машине stubs/Ediabas.
public class BmwJobsTests : IClassFixture<BmwApp>
{
    readonly BmwApp app;
    public BmwJobsTests(BmwApp app) { this.app = app; }

    [Fact]
    public void Errors_ReadsFaultMemoryOfTheCar()
    {
        string text = app.RunCmd("errors", "errors");
        Assert.Contains("5E20", text);
    }
}
