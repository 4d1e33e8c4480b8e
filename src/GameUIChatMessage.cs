namespace MultiplayerARPG
{
    /// <summary>
    /// Chat bubble that keeps the two lines before the newest one in uiTextMessageOnly2 and
    /// uiTextMessageOnly3. Each slot sits inside a parent object that is hidden while it is empty.
    /// </summary>
    public class GameUIChatMessage : UIChatMessage
    {
        public TextWrapper uiTextMessageOnly2;
        public TextWrapper uiTextMessageOnly3;

        /// <summary>
        /// Hides the bubble's slots delay seconds later.
        /// </summary>
        public void HideBubbles(float delay)
        {
            Invoke(nameof(HideAllBubbles), delay);
        }

        private void HideAllBubbles()
        {
            uiTextMessageOnly.transform.parent.gameObject.SetActive(false);
            uiTextMessageOnly2.transform.parent.gameObject.SetActive(false);
            uiTextMessageOnly3.transform.parent.gameObject.SetActive(false);
        }
    }
}
