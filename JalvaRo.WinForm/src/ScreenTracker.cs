/*
 * Keeps one process-wide tracker that follows a single top-level form and passes its size to
 * Landaro.WindowSizeChanged. Start creates the instance once. The constructor picks a form, and
 * the idle handler picks one again whenever none is tracked. Setting TrackedForm moves the
 * SizeChanged and FormClosed handlers from the old form to the new one and reports the new size at
 * once, or 0 by 0 when there is no form. When the tracked form closes, its last size is reported
 * and the tracker moves on to another open form.
 */
using System;
using System.Windows.Forms;

namespace JalvaRo
{
    /// <summary>
    /// A lazy singleton that reports the size of the largest top-level form to Landaro and follows
    /// it to another form when it closes.
    /// </summary>
    class ScreenTracker
    {
        private static ScreenTracker instance = null;
        private static readonly object padlock = new object();
        private Form _trackedForm;
        public Form TrackedForm
        {
            get
            {
                return _trackedForm;
            }
            set
            {
                // Assigning the same form again changes nothing, so handlers stay subscribed once
                // and no duplicate size report is sent.
                if(_trackedForm != value)
                {
                    // The old form is unhooked first so that a replaced form no longer drives size
                    // reports.
                    UntrackForm(_trackedForm);
                    _trackedForm = value;
                    TrackForm(_trackedForm);
                    UpdateWindowSize(value);
                }
            }
        }

        void TrackForm(Form trackedForm)
        {
            if (trackedForm != null)
            {
                trackedForm.SizeChanged += TrackedForm_SizeChanged;
                trackedForm.FormClosed += TrackedForm_FormClosed;
            }
        }

        private void TrackedForm_SizeChanged(object sender, System.EventArgs e)
        {
            UpdateWindowSize(sender);
        }
        private void TrackedForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            UpdateWindowSize(sender);
            // Assigning through the property unhooks the closed form. If no usable form remains,
            // null is stored and the Idle handler retries later.
            TrackedForm = FindActiveForm();
        }
        void UntrackForm(Form form)
        {
            if (form != null)
            {
                form.SizeChanged -= TrackedForm_SizeChanged;
                form.FormClosed -= TrackedForm_FormClosed;
            }
        }

        internal static void Start()
        {
            // Double-checked locking: the outer test avoids the lock once the instance exists, and
            // the inner test stops two threads that both saw null from creating two trackers.
            if (instance == null)
            {
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new ScreenTracker();
                    }
                }
            }
        }

        ScreenTracker()
        {
            TrackedForm = FindActiveForm();
            // A form opened after Start, or after the tracked one closed with none left, is picked
            // up once the UI thread goes idle.
            Application.Idle += (sender, e) => TrackedForm = TrackedForm ?? FindActiveForm();
        }

        Form FindActiveForm()
        {
            Form foundForm = null;
            // Forms that are being disposed or have no window handle are skipped. The first usable
            // form is taken whatever its owner. A later form replaces it only if it has no owner,
            // parent form or parent and has a larger area; for example, 800x600 (480000) replaces
            // 640x480 (307200).
            foreach (Form _form in Application.OpenForms)
            {
                if (!_form.Disposing && !_form.IsDisposed && _form.IsHandleCreated)
                {
                    if (foundForm == null)
                    {
                        foundForm = _form;
                    } else if (_form.Owner == null && _form.ParentForm == null && _form.Parent == null)
                    {
                        if(foundForm.Size.Width * foundForm.Size.Height < _form.Size.Width * _form.Size.Height)
                        {
                            foundForm = _form;
                        }
                    }
                }
            }
            return foundForm;
        }

        void UpdateWindowSize(object obj)
        {
            // Any argument that is not a Form, including null, reports a size of 0 by 0.
            if(obj is Form found)
            {
                Landaro.WindowSizeChanged(found.Size.Width, found.Size.Height);
            } else
            {
                Landaro.WindowSizeChanged(0, 0);
            }
        }
    }
}
