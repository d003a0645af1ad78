/*
 * Holds a texture and sprite created at runtime and destroys both when its GameObject is
 * destroyed, so their lifetime follows that object.
 */
using UnityEngine;

namespace PeakTwitchIntegration
{
    internal sealed class TwitchLogoAssetOwner : MonoBehaviour
    {
        internal Texture2D Texture { get; set; }

        internal Sprite Sprite { get; set; }

        private void OnDestroy()
        {
            if (Sprite != null)
            {
                Destroy(Sprite);
            }

            if (Texture != null)
            {
                Destroy(Texture);
            }
        }
    }
}
