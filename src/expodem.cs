namespace exportdemat
{
    public partial class expodem : BLL.BllDisposable
    {
    }
}
