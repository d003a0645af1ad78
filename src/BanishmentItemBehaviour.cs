/*
 * Stores the actor number a sign is bound to in the item's instance data and sends that data to
 * other clients. It also draws a small world-space portrait on the sign: a skin-tinted disc with
 * that player's eye and mouth textures and their name. Update polls every frame and shows the
 * portrait only while Plugin.Banishment reports the bound actor as banished. RefreshPortrait does
 * the drawing. When the character or its customization cannot be read yet, RefreshPortrait hides
 * the portrait and asks Update to retry half a second later. Finishing the item's primary cast
 * hands the sign to the banishment controller.
 */
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace PeakTwitchIntegration
{
    /// <summary>
    /// Networks the exact bound actor for the Crossed-Out Wooden Sign AND draws
    /// the bound ghost's customized head: a skin-tinted face plate under the
    /// ghost's eyes and mouth textures. Activation goes through the game's
    /// primary item cast.
    /// </summary>
    internal sealed class BanishmentItemBehaviour : ItemComponent
    {
        /// <summary>
        /// Reads and writes of the bound actor both go through this single entry, so the value
        /// travels with the item's data when it is sent to other clients.
        /// </summary>
        private const DataEntryKey BoundActorDataEntry = (DataEntryKey)201;

        /// <summary>
        /// Unscaled time before which Update will not attempt another redraw; zero allows a redraw
        /// immediately.
        /// </summary>
        private float _nextPortraitRetryAt;
        /// <summary>
        /// Limits the debug message in RefreshPortrait to one every five seconds.
        /// </summary>
        private float _nextPortraitLogAt;
        /// <summary>
        /// The actor the portrait currently reflects: -1 means hidden and a positive number means
        /// drawn. int.MinValue is a sentinel that equals no value Update computes, which forces
        /// another attempt.
        /// </summary>
        private int _visualizedActor = int.MinValue;
        private GameObject _portraitRoot;
        private RawImage _facePlate;
        /// <summary>
        /// Owned by this component and destroyed in OnDestroy.
        /// </summary>
        private Texture2D _facePlateTexture;
        private RawImage _leftEye;
        private RawImage _rightEye;
        private RawImage _mouth;
        private TextMeshProUGUI _nameLabel;

        internal global::Item Item => item;

        /// <summary>
        /// Gives -1 when the item, its data or the entry is missing, so every value of zero or
        /// below is treated as unbound.
        /// </summary>
        internal int BoundActorNumber
        {
            get
            {
                if (item == null || item.data == null)
                {
                    return -1;
                }

                return item.data.TryGetDataEntry(BoundActorDataEntry, out IntItemData actor)
                    ? actor.Value
                    : -1;
            }
        }

        public override void Awake()
        {
            base.Awake();
            BuildPortrait();
        }
        /// <summary>
        /// Uses the sibling Item when none is assigned yet. OnDisable removes the same handler, so
        /// repeated enable and disable cycles never stack subscriptions.
        /// </summary>
        public override void OnEnable()
        {
            base.OnEnable();
            if (item == null)
            {
                item = GetComponent<global::Item>();
            }

            item.OnPrimaryFinishedCast += OnPrimaryFinished;
        }

        public override void OnDisable()
        {
            if (item != null)
            {
                item.OnPrimaryFinishedCast -= OnPrimaryFinished;
            }

            base.OnDisable();
        }

        private void OnDestroy()
        {
            // HideAndDontSave keeps the face plate texture alive past the sign unless it is
            // destroyed with it.
            Destroy(_facePlateTexture);
        }

        /// <summary>
        /// The wanted state is the bound actor while that actor is banished and -1 otherwise. A
        /// redraw runs only when that differs from what is shown and the retry delay has passed, so
        /// a failing lookup is retried every half second rather than every frame.
        /// </summary>
        private void Update()
        {
            int bound = BoundActorNumber;
            int visualized = bound > 0 && Plugin.Banishment != null && Plugin.Banishment.IsActorBanished(bound)
                ? bound
                : -1;
            if (_visualizedActor != visualized && Time.unscaledTime >= _nextPortraitRetryAt)
            {
                RefreshPortrait(visualized);
            }
        }

        /// <summary>
        /// Does nothing when Plugin.Banishment is null.
        /// </summary>
        private void OnPrimaryFinished()
        {
            Plugin.Banishment?.Open(this);
        }

        /// <summary>
        /// Writes the actor, redraws at once and, on the owning client only, sends the full item
        /// data to the others. If the actor is not banished, the next Update computes -1, sees it
        /// differ, and hides the portrait, because RefreshPortrait left the retry time at zero.
        /// </summary>
        internal void SetBoundActor(int actorNumber)
        {
            if (item == null)
            {
                return;
            }

            item.GetData<IntItemData>(BoundActorDataEntry).Value = actorNumber;
            RefreshPortrait(actorNumber);

            PhotonView view = GetComponent<PhotonView>();
            if (view != null && view.IsMine && item.data != null)
            {
                view.RPC(
                    "SetItemInstanceDataRPC",
                    RpcTarget.Others,
                    item.data);
            }
        }

        /// <summary>
        /// Redraws for whatever actor the newly set instance data holds.
        /// </summary>
        public override void OnInstanceDataSet()
        {
            RefreshPortrait(BoundActorNumber);
        }

        /// <summary>
        /// Builds the whole portrait hierarchy once and leaves it hidden; RefreshPortrait only
        /// swaps colours, textures and text on these children. The sign's own transform is used
        /// when the seal child is not found.
        /// </summary>
        private void BuildPortrait()
        {
            // The stock prop's top-facing Z seal is the only free textured face.
            // Do not attach to Crossing Prop: its Z segments are edge-on from the
            // normal third-person camera and never show a text/portrait surface.
            Transform seal = transform.Find("Banishment Cross Visual/Ghost seal");
            Transform parent = seal ?? transform;

            _portraitRoot = new GameObject(
                "Bound Ghost Portrait",
                typeof(RectTransform),
                typeof(Canvas));
            _portraitRoot.transform.SetParent(parent, false);
            // Use the seal's own top-front plane. Filled-ring model X maps to
            // local Z; model Y maps to local -Y after the cross's -90 degree
            // rotation.
            _portraitRoot.transform.localPosition = Vector3.zero;
            _portraitRoot.transform.localRotation = Quaternion.identity;
            // At 0.001 scale the 240 by 280 canvas spans 0.24 by 0.28 local units, and the 52-unit
            // face plate about 0.052.
            _portraitRoot.transform.localScale = Vector3.one * 0.001f;

            Canvas canvas = _portraitRoot.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 20;
            RectTransform rootRt = _portraitRoot.GetComponent<RectTransform>();
            rootRt.sizeDelta = new Vector2(240f, 280f);

            _facePlate = CreateRawImage(
                _portraitRoot.transform,
                "Face plate",
                new Vector2(0f, 10f),
                new Vector2(52f, 52f));
            // The disc is white inside its ring, so tinting _facePlate.color in RefreshPortrait
            // lets one texture serve every skin.
            _facePlate.texture = _facePlateTexture = CreateDiscTexture();

            // Both eyes sit on the plate's centre row (y 10), 19 units either side; the mouth sits
            // 12 units lower.
            _leftEye = CreateRawImage(
                _portraitRoot.transform,
                "Left eye",
                new Vector2(-19f, 10f),
                new Vector2(14f, 14f));
            _rightEye = CreateRawImage(
                _portraitRoot.transform,
                "Right eye",
                new Vector2(19f, 10f),
                new Vector2(14f, 14f));
            _mouth = CreateRawImage(
                _portraitRoot.transform,
                "Mouth",
                new Vector2(0f, -2f),
                new Vector2(22f, 12f));

            // Takes the first non-null font among the spectating name text, the item prompt, any
            // TextMeshProUGUI in the scene and the TMP default. If all are null, no label is built
            // and _nameLabel stays null, which RefreshPortrait checks.
            TMP_FontAsset font =
                GUIManager.instance?.spectatingNameText?.font ??
                GUIManager.instance?.itemPromptMain?.font ??
                Object.FindAnyObjectByType<TextMeshProUGUI>()?.font ??
                TMP_Settings.defaultFontAsset;
            if (font != null)
            {
                GameObject nameObject = new GameObject(
                    "Bound player name",
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(TextMeshProUGUI));
                nameObject.transform.SetParent(_portraitRoot.transform, false);
                RectTransform nameRt = nameObject.GetComponent<RectTransform>();
                nameRt.anchoredPosition = new Vector2(0f, -125f);
                nameRt.sizeDelta = new Vector2(360f, 52f);
                _nameLabel = nameObject.GetComponent<TextMeshProUGUI>();
                _nameLabel.font = font;
                _nameLabel.fontSize = 27f;
                _nameLabel.fontStyle = FontStyles.Bold;
                _nameLabel.alignment = TextAlignmentOptions.Center;
                _nameLabel.color = new Color32(169, 245, 218, 255);
                _nameLabel.outlineWidth = 0.18f;
                _nameLabel.outlineColor = new Color32(0, 0, 0, 255);
            }

            _portraitRoot.SetActive(false);
        }

        /// <summary>
        /// Records the requested actor and clears the retry delay first, so after a successful draw
        /// or a hide Update stays idle until the wanted actor changes. Zero or below hides the
        /// portrait. A character that cannot be found, or an exception while reading its look,
        /// schedules a retry, which overwrites the recorded actor with the sentinel.
        /// </summary>
        private void RefreshPortrait(int actorNumber)
        {
            _visualizedActor = actorNumber;
            _nextPortraitRetryAt = 0f;
            if (_portraitRoot == null)
            {
                return;
            }

            if (actorNumber <= 0)
            {
                _portraitRoot.SetActive(false);
                return;
            }

            if (!PlayerHandler.TryGetCharacter(actorNumber, out Character target))
            {
                SchedulePortraitRetry();
                return;
            }

            // The skin, eyes and mouth indices index straight into the Customization arrays. Any
            // exception here, including an index outside an array, is caught below and turned into
            // a retry.
            try
            {
                PersistentPlayerData data =
                    GameHandler.GetService<PersistentPlayerDataService>()
                    .GetPlayerData(target.photonView.Owner);
                int skin = CharacterCustomization.GetSkinIndex(data);
                int eyes = CharacterCustomization.GetEyesIndex(data);
                int mouth = CharacterCustomization.GetMouthIndex(data);

                Color pigment = Singleton<Customization>.Instance.skins[skin].color;
                // Keeps the skin hue but fixes alpha at 0.94, whatever the skin colour's own alpha
                // is.
                _facePlate.color = new Color(pigment.r, pigment.g, pigment.b, 0.94f);
                Texture eyesTexture = Singleton<Customization>.Instance.eyes[eyes].texture;
                _leftEye.texture = eyesTexture;
                _rightEye.texture = eyesTexture;
                _mouth.texture = Singleton<Customization>.Instance.mouths[mouth].texture;
                if (_nameLabel != null)
                {
                    _nameLabel.text = BanishmentController.GetBestName(target).ToUpperInvariant();
                }
                _portraitRoot.SetActive(true);
            }
            catch (System.Exception error)
            {
                // Retries run every half second, but this logs at most once per five seconds.
                if (Time.unscaledTime >= _nextPortraitLogAt)
                {
                    Plugin.Log.LogDebug("Could not draw bound ghost portrait yet: " + error.Message);
                    _nextPortraitLogAt = Time.unscaledTime + 5f;
                }
                SchedulePortraitRetry();
            }
        }

        /// <summary>
        /// After 0.5 s, the int.MinValue sentinel makes Update's comparison true for any wanted
        /// value, including -1, so the next attempt always runs.
        /// </summary>
        private void SchedulePortraitRetry()
        {
            // Never keep an older actor's head visible while waiting for this
            // actor's replicated appearance data.
            if (_portraitRoot != null)
            {
                _portraitRoot.SetActive(false);
            }
            _visualizedActor = int.MinValue;
            _nextPortraitRetryAt = Time.unscaledTime + 0.5f;
        }

        /// <summary>
        /// Position and size are in canvas units. raycastTarget is turned off so these images never
        /// catch UI pointer raycasts.
        /// </summary>
        private static RawImage CreateRawImage(
            Transform parent,
            string name,
            Vector2 anchoredPosition,
            Vector2 size)
        {
            GameObject go = new GameObject(
                name,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(RawImage));
            go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchoredPosition = anchoredPosition;
            rt.sizeDelta = size;

            RawImage image = go.GetComponent<RawImage>();
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Builds a 64×64 disc centred at (31.5, 31.5): pixels within 26 are white, 26 to 30 are a
        /// dark ring, and the rest are transparent. For example, pixel (31, 31) is 0.7 from centre
        /// and white; (31, 3) is about 28.5 and ring; (31, 1) is about 30.5 and transparent.
        /// </summary>
        private static Texture2D CreateDiscTexture()
        {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                name = "Bound ghost face plate",
                hideFlags = HideFlags.HideAndDontSave
            };
            texture.filterMode = FilterMode.Bilinear;
            Color32[] pixels = new Color32[64 * 64];
            Vector2 center = new Vector2(31.5f, 31.5f);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x, y), center);
                    bool inside = distance <= 30f;
                    bool ring = distance >= 26f && inside;
                    pixels[y * 64 + x] = ring
                        ? new Color32(8, 11, 9, 255)
                        : inside
                            ? new Color32(255, 255, 255, 255)
                            : new Color32(0, 0, 0, 0);
                }
            }
            texture.SetPixels32(pixels);
            // Passing makeNoLongerReadable as true uploads the pixels to the GPU and frees the CPU
            // copy, so the texture cannot be read or edited afterwards.
            texture.Apply(false, true);
            return texture;
        }
    }
}
