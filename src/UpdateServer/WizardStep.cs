/*
 * Base control for one wizard page. A host reads CanGoBack, CanForward and CanAbort, and
 * subclasses report changes through events.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace UpdateServer
{
    public class WizardStep : UserControl
    {
        private bool canGoForward = true;
        virtual public bool CanGoBack { get { return true; } }
        virtual public bool CanAbort() { return true; }
        virtual public void Abort() { }
        virtual public bool CanForward { get { return canGoForward; } }
        public event EventHandler OnCanGoToNextChanged;
        /// <summary>
        /// The new state is stored before OnCanGoToNextChanged is raised, so handlers that read
        /// CanForward see it.
        /// </summary>
        protected void ChangeGoToNext(bool canGo)
        {
            canGoForward = canGo;
            OnCanGoToNextChanged?.Invoke(this, new EventArgs());
        }
        private Dictionary<String, String> _result = new Dictionary<string, string>();
        private Dictionary<String, String> _inputArgs = new Dictionary<string, string>();
        public event EventHandler ResultChanged;
        virtual public void InputArgsChanged()
        {

        }
        /// <summary>
        /// Assigning a new dictionary replaces the old one and then calls InputArgsChanged. Editing
        /// the current dictionary in place does not call it.
        /// </summary>
        virtual public Dictionary<String, String> InputArgs { get { return _inputArgs; } set { _inputArgs = value; InputArgsChanged(); } }
        public void ForceNextStep()
        {
            if (OnNextStepForced!=null) OnNextStepForced(this, new EventArgs());
        }
        public event EventHandler OnNextStepForced;
    }
}
