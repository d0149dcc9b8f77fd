namespace ZENROVEX.MVVM.Navigation
{
    /// <summary>
    /// How a dialog ended. The callers name the same outcome in several ways (a dialog completes
    /// with Ok and its caller tests Yes, Affirmative, Primary, Close...), so those names are aliases
    /// of one value.
    /// </summary>
    public enum DialogResult
    {
        /// <summary>No result yet.</summary>
        Empty = 0,

        /// <summary>The dialog was confirmed (OK, Yes, Save, Apply...).</summary>
        OK = 1,
        Ok = OK,
        Yes = OK,
        YesPressed = OK,
        Affirmative = OK,
        Positive = OK,
        Primary = OK,
        Save = OK,
        Apply = OK,
        Close = OK,

        /// <summary>The dialog was declined or stepped back (No, Back; a wizard's Next-as-back, Action1).</summary>
        No = 2,
        NoPressed = No,
        Back = No,
        Next = No,
        Action1 = No,

        /// <summary>The dialog was dismissed without a decision.</summary>
        Cancel = 3,
        Negative = Cancel,

        /// <summary>Showing the dialog failed.</summary>
        Abort = 4,

        /// <summary>The user chose to go on without giving what the dialog asks.</summary>
        Skip = 5,
    }
}
