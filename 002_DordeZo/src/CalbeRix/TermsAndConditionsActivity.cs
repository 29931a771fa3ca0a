/*
 * Shows the terms screen and, once its accept button is tapped, records acceptance in Config,
 * opens the next screen and finishes itself. The next screen depends on Config flags: the main
 * menu when self-service is off and the user is signed in, otherwise login, or login configuration
 * when login is disabled. Back is blocked with a dialog until acceptance is recorded.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
    [Activity(Label = "@string/termsAndCond")]
    public class TermsAndConditionsActivity : Activity
    {
        Button button;
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.TermsAndConditions);
            button = FindViewById<Button>(Resource.Id.acceptButton);
            button.Click += Button_Click;
        }

        void Button_Click(object sender, System.EventArgs e)
        {
            Config.AcceptedTermsAndConditions = true;
            FinishActivity();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Detaches the handler added in OnCreate before the button is disposed.
            button.Click -= Button_Click;
            button.Dispose();
        }

        void FinishActivity()
        {
            if (!Config.EnableSelfServiceModule && Config.SignedIn) {
                Intent mainMenu = new Intent(this, typeof(MainActivity));
                StartActivity(mainMenu);
            } else if (Config.EnableLogin) {
                StartActivity(typeof(LoginActivity));
            } else {
                StartActivity(typeof(LoginConfigActivity));
            }

            // Finish comes after StartActivity, so this screen leaves the back stack and Back from
            // the next screen does not return here.
            Finish();
        }

        public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back && !Config.AcceptedTermsAndConditions)
            {
                this.DisplayDialog(GetString(Resource.String.move_back), GetString(Resource.String.TermsCond));
                // Returning true consumes the Back key, so the activity stays open.
                return true;
            }
            return base.OnKeyDown(keyCode, e);
        }
    }
}
