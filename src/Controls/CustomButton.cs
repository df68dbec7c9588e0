/*
 * An ImageButton whose virtual OnPressed and OnReleased raise the CustomPressed and CustomReleased
 * events, so callers or subclasses can signal press and release.
 */
namespace MideVik.Controls
{
    using System;
    using Microsoft.Maui.Controls;

    /// <summary>
    ///     Custom button class
    /// </summary>
    public class CustomButton : ImageButton
    {
		
        public event EventHandler CustomPressed;
        public event EventHandler CustomReleased;

        public virtual void OnPressed()
        {
            CustomPressed?.Invoke(this, EventArgs.Empty);
        }

        public virtual void OnReleased()
        {
            CustomReleased?.Invoke(this, EventArgs.Empty);
        }

    }
}
