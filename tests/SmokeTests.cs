using System.Windows.Forms;
using Xunit;
namespace DalriBex.Retail
{
    public class SmokeTests
    {
        [Fact]
        public void CashSaleWithChange()
        {
            Till.Open();
            MainForm main = Till.Register();
            Till.Get<InputBox>(main, "barcodeInput").Text = "100004";
            Till.Call(main, "SubmitBarcode");
            Assert.Single(AppState.Cart);
            bool sawChange = false;
            Pump.Answer(
                checkout => { Till.Get<InputBox>(checkout, "amountInput").Text = "50"; Till.Get<FlatButton>(checkout, "confirmBtn").PerformClick(); },
                done => { sawChange = Pump.Says(done).Contains("¥"); done.AcceptButton.PerformClick(); });
            Till.Call(main, "Checkout");
            Assert.True(sawChange);
            Assert.Empty(AppState.Cart);
            Assert.NotNull(AppState.LastReceipt);
            main.Close();
        }
    }
}
