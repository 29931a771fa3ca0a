using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using ZXing.Mobile;

using Android.Support.V7.App;

namespace CalbeRix
{
    [Activity(Label = "Barcode Reader", Theme = "@style/AppTheme")]
    public class BarcodeReaderActivity : AppCompatActivity
    {

    }
}
