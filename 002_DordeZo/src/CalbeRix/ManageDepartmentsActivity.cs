/*
 * Shows one client's departments in a list and lets the user add, rename, deactivate or restore
 * them. OnCreate reads the client id from the launching intent, loads the client and its
 * departments, and binds them to the nested ListAdapter, which keeps its own name-sorted copy of
 * the list. Adding appends to the activity's list and rebuilds the adapter, while rename and
 * toggle edit the shared ClientDepartment objects in place, flag them Updated, call
 * ClientDepartment.Save and refresh the rows. Each change is persisted when it is confirmed, so
 * the Save button only navigates back.
 */
namespace CalbeRix
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Android.App;
    using Android.Content;
    using Android.Graphics;
    using Android.OS;
    using Android.Views;
    using Android.Widget;
    using global::DrameTia;

    [Activity(Label = "Manage Dapartments")]
    public class ManageDepartmentsActivity : ElmetroActivity
    {
        /// <summary>
        /// Extras key that carries the client id into this screen; OnStart stores the id under the
        /// same key in the saved activity state.
        /// </summary>
        private const string clientIdIntent = "clientIdIntent";

        private Button addDepartment;
        private Button filter;
        private Button save;
        private TextView clientName;
        private ListView departmentList;

        /// <summary>
        /// Activity-side list used for duplicate checks when adding and as the source whenever the
        /// adapter is rebuilt.
        /// </summary>
        private List<ClientDepartment> departments = new List<ClientDepartment>();
        private ListAdapter adapter;

        private Client client;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            InitializeActivity();

            // When the extra is absent, the id stays 0 and is still passed to Client.Find. A
            // non-numeric extra makes Convert.ToInt32 throw a FormatException.
            int clientId = 0;

            if (this.Intent.Extras != null && this.Intent.Extras.Get(clientIdIntent) != null)
            {
                clientId = Convert.ToInt32(this.Intent.Extras.Get(clientIdIntent).ToString());
            }

            client = Client.Find(clientId);
            // No matching client means there is nothing to manage, so the screen navigates back
            // and skips loading departments.
            if (client == null)
            {
                this.GoToPreviousActivity();
                return;
            }

            departments = ClientDepartment.GetDepartmentsForClient(client);
            
            clientName.Text = client.ClientName;
            
            adapter = new ListAdapter(this, departments);
            this.departmentList.Adapter = adapter;
        }

        protected override void OnStart()
        {
            base.OnStart();

            // State is keyed by this activity's full type name and written only when none exists
            // yet, so an entry already stored is not overwritten with the current client id.
            var activityState = ActivityState.GetState(this.GetType().FullName);
            if (activityState == null)
            {
                activityState = new ActivityState();
                activityState.ActivityType = this.GetType().FullName;
                activityState.State[clientIdIntent] = client.ClientId.ToString();
                ActivityState.AddState(activityState);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Runs on every resume, including the first one after OnCreate and OnStart.
            this.LoadNextActivity();

        }

        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            // Back is consumed here, so the screen uses the app's own GoToPreviousActivity
            // navigation instead of the default back behaviour.
            if (keyCode == Keycode.Back)
            {
                this.GoToPreviousActivity();
                return true;
            }

            return base.OnKeyDown(keyCode, e);
        }

        private void InitializeActivity()
        {
            SetContentView(Resource.Layout.ManageDepartmentsActivity);

            addDepartment = FindViewById<Button>(Resource.Id.manageDepartmentsAddDepartment);
            filter = FindViewById<Button>(Resource.Id.manageDepartmentsFilterbtn);
            save = FindViewById<Button>(Resource.Id.manageDepartmentsSavebtn);
            clientName = FindViewById<TextView>(Resource.Id.manageDepartmentsClientNameTxt);
            departmentList = FindViewById<ListView>(Resource.Id.manageDepartmentsList);

            // Handlers are attached once, because InitializeActivity runs only from OnCreate.
            addDepartment.Click += AddDepartment_Click;
            filter.Click += Filter_Click;
            save.Click += Save_Click;
        }

        void Save_Click(object sender, EventArgs e)
        {
            this.GoToPreviousActivity();
        }

        void Filter_Click(object sender, EventArgs e)
        {
            
        }

        void AddDepartment_Click(object sender, EventArgs e)
        {
            RecordGAEvent("AddDepartment_Click");

            LayoutInflater inflater = LayoutInflater.From(this);

            View promptsView = inflater.Inflate(Resource.Layout.SingleTextViewPrompt, null);

            AlertDialog.Builder alertDialogBuilder = new AlertDialog.Builder(this);
            alertDialogBuilder.SetView(promptsView);

            var textview = promptsView.FindViewById<TextView>(Resource.Id.txtview);
            textview.Text = Resources.GetString(Resource.String.Instructions);

            var userInput = promptsView.FindViewById<EditText>(Resource.Id.editTextDialogUserInput);
            userInput.Hint = Resources.GetString(Resource.String.DepartmentName);
            userInput.SetLines(1);
            userInput.SetMinLines(1);
            userInput.SetMaxLines(1);
            
            // The dialog cannot be dismissed by tapping outside it, so it closes only through OK
            // or Cancel.
            alertDialogBuilder.SetCancelable(false);
            alertDialogBuilder.SetPositiveButton(Resources.GetString(Resource.String.Ok), delegate(object sender1, DialogClickEventArgs e1)
            {
                var name = userInput.Text;

                // The comparison is exact and case-sensitive, so "Sales" and "sales" both pass. An
                // empty name is not rejected.
                if (departments.Any(x => x.Name == name))
                {
                    this.DisplayDialog(this.GetString(Resource.String.Error), string.Format(this.GetString(Resource.String.ClientDepartmentErrorDuplicate), this.client.ClientName, name));
                    return;
                }

                // The AddDepartment result goes into the activity's list. A new adapter is then
                // built because the adapter holds its own sorted copy and would not see this
                // addition.
                departments.Add(ClientDepartment.AddDepartment(name, this.client));

                adapter = new ListAdapter(this, departments);
                this.departmentList.Adapter = adapter;
            });

            alertDialogBuilder.SetNegativeButton(Resources.GetString(Resource.String.Cancel), delegate(object sender1, DialogClickEventArgs e1)
            {
            });
            AlertDialog alertDialog = alertDialogBuilder.Create();

            alertDialog.Show();
            // Runs after Show so that the dialog's window exists, and keeps the soft keyboard open
            // for typing.
            alertDialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
        }

        /// <summary>
        /// Binds departments to rows showing a name, an edit icon, an active switch and a
        /// separator. Rows are recycled, so every visual property is reset on each bind.
        /// </summary>
        private class ListAdapter : BaseAdapter
        {
            private ManageDepartmentsActivity activity;
            private List<ClientDepartment> departments;

            public ListAdapter(ManageDepartmentsActivity context, List<ClientDepartment> departments)
            {
                activity = context;
                // OrderBy yields a new list, so the activity's list and this one hold the same
                // ClientDepartment objects in different orders. For example, an activity list of
                // [Sales, Admin] is shown as [Admin, Sales].
                this.departments = departments.OrderBy(x=> x.Name).ToList();
            }

            public override int Count
            {
                get
                {
                    return departments.Count;
                }
            }

            public override Java.Lang.Object GetItem(int position)
            {
                return null;
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                var view = convertView;              
                // Android passes a previously used row in convertView when one is available;
                // otherwise a fresh row is inflated without attaching it to the parent.
                if (view == null) // no view to re-use, create new
                    view = activity.LayoutInflater.Inflate(Resource.Layout.ManageDepartmentItem, parent, false);

                var department = departments[position];

                var textView = view.FindViewById<TextView>(Resource.Id.manageDepartmentStoreTxt);
                textView.Text = department.Name;

                var separator = view.FindViewById<View>(Resource.Id.manageDepartmentStoreSeparator);
                // The separator is made visible first because a recycled view may have been the
                // last row earlier and still have it hidden. With 3 rows, only position 2 hides
                // it.
                separator.Visibility = ViewStates.Visible;

                if (position == Count - 1)
                {
                    separator.Visibility = ViewStates.Invisible;
                }

                var editImg = view.FindViewById<ImageView>(Resource.Id.manageDepartmentStoreEditImg);
                var toggle = view.FindViewById<Switch>(Resource.Id.manageDepartmentStoreSwitch);

                toggle.Checked = department.IsActive;
                // Tags are rewritten on every bind so that the shared click handlers read the
                // department currently shown in the recycled row.
                editImg.Tag = department;
                toggle.Tag = department;

                if (!department.IsActive)
                {
                    textView.SetTextColor(Color.Gray);
                }
                else
                {
                    textView.SetTextColor(Color.Black);
                }

                // Handlers are attached only to newly inflated rows, so a recycled row never gets
                // a second subscription. The Tag tells the handler which department to act on.
                if (convertView == null)
                {
                    editImg.Click += EditImg_Click;
                    toggle.Click += RemoveRestore_Click;                                       
                }

                return view;
            }

            void RemoveRestore_Click(object sender, EventArgs e)
            {
                var toggle = sender as Switch;
                var dep = toggle.Tag as ClientDepartment;

                // By the time Click fires, the Switch has already flipped on screen. Both the Yes
                // and No callbacks call NotifyDataSetChanged, which rebinds toggle.Checked from
                // IsActive: after Yes the switch matches the new value, and after No it flips
                // back.
                if (dep.IsActive)
                {
                    
                    this.activity.DisplayDialog(
                        this.activity.GetString(Resource.String.Attention),
                        this.activity.GetString(Resource.String.DeleteDepartmentQuestion),
                        false,
                        this.activity.GetString(Resource.String.Yes),
                        this.activity.GetString(Resource.String.No),
                        (b, c) =>
                        {
                            // Deactivation only clears IsActive and marks the record Updated. The
                            // row stays in the list and is drawn in gray.
                            dep.IsActive = false;
                            dep.Updated = true;
                            ClientDepartment.Save();
                            this.NotifyDataSetChanged();
                        },
                        (b, c) =>
                        {
                            this.NotifyDataSetChanged();
                        });
                }
                else
                {

                    this.activity.DisplayDialog(
                        this.activity.GetString(Resource.String.Attention),
                        this.activity.GetString(Resource.String.RestoreDepartmentQuestion),
                        false,
                        this.activity.GetString(Resource.String.Yes),
                        this.activity.GetString(Resource.String.No),
                        (b, c) =>
                        {
                            dep.IsActive = true;
                            dep.Updated = true;
                            ClientDepartment.Save();
                            this.NotifyDataSetChanged();
                        },
                        (b, c) =>
                        {
                            this.NotifyDataSetChanged();
                        });
                }
            }

            /// <summary>
            /// Edits the department stored in the icon's Tag. The dialog is pre-filled with the
            /// current name, and the whole name is selected on focus so typing replaces it.
            /// </summary>
            private void EditImg_Click(object sender, EventArgs e)
            {
                var editImg = sender as ImageView;
                var dep = editImg.Tag as ClientDepartment;

                LayoutInflater inflater = LayoutInflater.From(activity);

                View promptsView = inflater.Inflate(Resource.Layout.SingleTextViewPrompt, null);

                AlertDialog.Builder alertDialogBuilder = new AlertDialog.Builder(activity);
                alertDialogBuilder.SetView(promptsView);

                var textview = promptsView.FindViewById<TextView>(Resource.Id.txtview);
                textview.Text = "Edit Department";

                var userInput = promptsView.FindViewById<EditText>(Resource.Id.editTextDialogUserInput);
                userInput.Text = dep.Name;
                userInput.SetLines(1);
                userInput.SetMinLines(1);
                userInput.SetMaxLines(1);
                userInput.SetSelectAllOnFocus(true);
                userInput.RequestFocus();
                              

                alertDialogBuilder.SetCancelable(false);
                alertDialogBuilder.SetPositiveButton(this.activity.GetString(Resource.String.Ok), delegate(object sender1, DialogClickEventArgs e1)
                {
                    var name = userInput.Text;
                    // The check runs against the adapter's list, which includes the department
                    // being edited.
                    if (departments.Any(x => x.Name == name))
                    {
                        activity.DisplayDialog(activity.GetString(Resource.String.Error), string.Format(this.activity.GetString(Resource.String.ClientDepartmentErrorDuplicate), this.activity.client.ClientName, name));
                        return;
                    }

                    // The name is changed on the shared object, so the activity's list sees the
                    // change too. The adapter's list is not re-sorted, so the row keeps its
                    // position until the adapter is rebuilt.
                    dep.Name = name;
                    dep.Updated = true;
                    ClientDepartment.Save();
                    

                    this.NotifyDataSetChanged();
                });

                alertDialogBuilder.SetNegativeButton(this.activity.GetString(Resource.String.Cancel), delegate(object sender1, DialogClickEventArgs e1)
                {
                });
                AlertDialog alertDialog = alertDialogBuilder.Create();

                alertDialog.Show();
                alertDialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
            }
        }
    }
}
