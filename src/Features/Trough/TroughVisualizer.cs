/*
 * Swaps a chest's own model for a procedurally built trough with a feed mound whenever the
 * container's trough flag is set and both config switches are on. The component is added on demand
 * through EnsureAttached. Start subscribes to inventory changes and does a forced first sync,
 * Update re-reads the flag once per second, and SetVisualState shows or hides the trough object
 * and the chest's renderers. The trough model is built on first use, with materials taken from
 * game prefabs and cached statically. UpdateFeedFill hides the mound or raises it according to the
 * number of items in the container.
 */
using UnityEngine;

namespace VikingHusbandry.Features.Trough
{
    public class TroughVisualizer : MonoBehaviour
    {
        private Container _container;
        private GameObject _troughVisualObj;
        private GameObject _feedMoundObj;
        /// <summary>
        /// Captured in Awake and read only to supply a fallback material; visibility changes query
        /// renderers again each time instead.
        /// </summary>
        private Renderer[] _chestRenderers = System.Array.Empty<Renderer>();
        /// <summary>
        /// The last state applied, so repeated syncs with the same flag do nothing unless forced.
        /// </summary>
        private bool _isTroughVisualActive = false;
        /// <summary>
        /// Seconds since the last poll; reset to zero each time it reaches one second.
        /// </summary>
        private float _syncTimer = 0f;

        /// <summary>
        /// Static caches shared by every visualizer, filled by the first successful prefab lookup.
        /// </summary>
        private static Material s_woodMaterial;
        private static Material s_strawMaterial;

        public static TroughVisualizer Get(Container container)
        {
            // The null comparison plus Unity's bool conversion also reject a destroyed container.
            if (container == null || !container) return null;
            return container.GetComponent<TroughVisualizer>();
        }

        public static TroughVisualizer EnsureAttached(Container container)
        {
            if (container == null || !container) return null;
            TroughVisualizer visualizer = container.GetComponent<TroughVisualizer>();
            if (visualizer == null)
            {
                // AddComponent on an active object runs Awake at once, so the container and
                // renderers are cached before this returns; Start runs before the component's
                // first Update.
                visualizer = container.gameObject.AddComponent<TroughVisualizer>();
            }
            return visualizer;
        }

        private void Awake()
        {
            _container = GetComponent<Container>();
            if (_container == null || !_container) return;

            CacheChestRenderers();
        }

        private void Start()
        {
            if (_container != null && _container && _container.GetInventory() != null)
            {
                // Removed in OnDestroy with the same handler, so the inventory stops calling into
                // a destroyed component.
                _container.GetInventory().m_onChanged += OnInventoryChanged;
            }

            // Sync initial state
            SyncVisualState(immediate: true);
        }

        private void OnDestroy()
        {
            if (_container != null && _container && _container.GetInventory() != null)
            {
                _container.GetInventory().m_onChanged -= OnInventoryChanged;
            }

            if (_troughVisualObj != null)
            {
                // Destroying the trough object also removes the frame and mound parented under it.
                Destroy(_troughVisualObj);
                _troughVisualObj = null;
            }
        }

        private void CacheChestRenderers()
        {
            // Prefer the renderers under the chest's "New" child, if present.
            Transform newModel = transform.Find("New");
            if (newModel != null)
            {
                // Called from Awake, before the trough model exists, so none of the VH_ renderers
                // end up in this array.
                _chestRenderers = newModel.GetComponentsInChildren<Renderer>(true);
            }
            else
            {
                _chestRenderers = GetComponentsInChildren<Renderer>(true);
            }
        }

        private void Update()
        {
            if (_container == null) return;

            // Synchronize periodically in case of multiplayer/database load sync
            _syncTimer += Time.deltaTime;
            // SetVisualState returns early when the state is unchanged, so most polls only read
            // the ZDO flag.
            if (_syncTimer >= 1f)
            {
                _syncTimer = 0f;
                SyncVisualState();
            }
        }

        public void SyncVisualState(bool immediate = false)
        {
            if (_container == null) return;

            // Either config switch being off makes every container show as a chest, even when its
            // flag is 1.
            bool isTrough = VikingHusbandry.Configuration.ModConfig.ModEnabled.Value &&
                            VikingHusbandry.Configuration.ModConfig.EnableTroughs.Value &&
                            TroughRegistry.IsTrough(_container);

            SetVisualState(isTrough, immediate);
        }

        public void SetVisualState(bool isTrough, bool force = false)
        {
            // force skips the unchanged-state shortcut; Start uses it so the first sync applies
            // even when the flag is false, which matches the field's initial value.
            if (isTrough == _isTroughVisualActive && !force) return;

            _isTroughVisualActive = isTrough;

            if (isTrough)
            {
                EnsureTroughModelBuilt();
                if (_troughVisualObj != null) _troughVisualObj.SetActive(true);
                // Chest renderers are hidden after the trough is shown; UpdateFeedFill then places
                // the mound for the current contents.
                SetChestRenderersVisible(false);
                UpdateFeedFill();
            }
            else
            {
                if (_troughVisualObj != null) _troughVisualObj.SetActive(false);
                SetChestRenderersVisible(true);
            }
        }

        /// <summary>
        /// Re-hides chest renderers that may have been re-enabled while the trough is showing; does
        /// nothing in chest mode.
        /// </summary>
        public void EnsureChestRenderersHidden()
        {
            if (_isTroughVisualActive)
            {
                SetChestRenderersVisible(false);
            }
        }

        private void SetChestRenderersVisible(bool visible)
        {
            // Refresh list dynamically so any newly initialized renderers are covered
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                if (r != null && r.gameObject != null)
                {
                    // Do not hide our custom VH visual renderers!
                    if (!r.transform.IsChildOf(this.transform) || !r.gameObject.name.StartsWith("VH_"))
                    {
                        // Every renderer from GetComponentsInChildren is under this transform, so
                        // the name prefix decides: VH_TroughFrame and VH_FeedMound keep their
                        // state, while all other renderers take the new visibility.
                        r.enabled = visible;
                    }
                }
            }
        }

        private void EnsureTroughModelBuilt()
        {
            if (_troughVisualObj != null) return;

            _troughVisualObj = new GameObject("VH_TroughVisual");
            // worldPositionStays false places the model at the chest's origin, following its
            // rotation and scale.
            _troughVisualObj.transform.SetParent(this.transform, false);
            _troughVisualObj.transform.localPosition = Vector3.zero;
            _troughVisualObj.transform.localRotation = Quaternion.identity;

            // 1. Extract original chest wood material for perfect style match
            Material originalWoodMat = null;
            // The first chest renderer with a material is passed on as the wood fallback for when
            // no wood prefab is found.
            if (_chestRenderers != null)
            {
                foreach (var r in _chestRenderers)
                {
                    if (r != null && r.sharedMaterial != null)
                    {
                        originalWoodMat = r.sharedMaterial;
                        break;
                    }
                }
            }

            Material woodMat = GetWoodMaterial(originalWoodMat);
            // The wood material doubles as the straw fallback, so the mound still has a material
            // when no straw prefab exists.
            Material strawMat = GetStrawMaterial(woodMat);

            // 2. Trough Frame
            GameObject frame = new GameObject("VH_TroughFrame");
            frame.transform.SetParent(_troughVisualObj.transform, false);
            frame.transform.localPosition = Vector3.zero;
            frame.transform.localRotation = Quaternion.identity;

            MeshFilter frameFilter = frame.AddComponent<MeshFilter>();
            frameFilter.sharedMesh = TroughMeshBuilder.GetOrCreateTroughMesh();

            MeshRenderer frameRenderer = frame.AddComponent<MeshRenderer>();
            if (woodMat != null)
            {
                frameRenderer.sharedMaterial = woodMat;
            }

            // 3. Feed Mound (Straw Hay)
            _feedMoundObj = new GameObject("VH_FeedMound");
            _feedMoundObj.transform.SetParent(_troughVisualObj.transform, false);
            // 0.22 is the top of the trough floor (0.18 + 0.04); UpdateFeedFill replaces this
            // height whenever food is present.
            _feedMoundObj.transform.localPosition = new Vector3(0f, 0.22f, 0f);
            _feedMoundObj.transform.localRotation = Quaternion.identity;

            MeshFilter feedFilter = _feedMoundObj.AddComponent<MeshFilter>();
            feedFilter.sharedMesh = TroughMeshBuilder.GetOrCreateFeedMesh();

            MeshRenderer feedRenderer = _feedMoundObj.AddComponent<MeshRenderer>();
            feedRenderer.sharedMaterial = strawMat;
        }

        private static Material GetWoodMaterial(Material fallbackMat)
        {
            // A material found on a prefab is cached and reused; the fallback is returned without
            // caching, so the lookup repeats until a prefab is available.
            if (s_woodMaterial != null) return s_woodMaterial;

            if (ZNetScene.instance != null)
            {
                GameObject woodWallPrefab = ZNetScene.instance.GetPrefab("woodwall");
                if (woodWallPrefab != null)
                {
                    // If this child path is missing, any renderer in the same prefab is used
                    // before the half wall is tried.
                    Transform combined = woodWallPrefab.transform.Find("New/_Combined Mesh [high]");
                    if (combined != null)
                    {
                        Renderer r = combined.GetComponent<Renderer>();
                        if (r != null && r.sharedMaterial != null)
                        {
                            s_woodMaterial = r.sharedMaterial;
                            return s_woodMaterial;
                        }
                    }
                    
                    Renderer allRenderer = woodWallPrefab.GetComponentInChildren<Renderer>();
                    if (allRenderer != null && allRenderer.sharedMaterial != null)
                    {
                        s_woodMaterial = allRenderer.sharedMaterial;
                        return s_woodMaterial;
                    }
                }

                // Fallback to structural wood half wall
                GameObject halfWallPrefab = ZNetScene.instance.GetPrefab("wood_wall_half");
                if (halfWallPrefab != null)
                {
                    Renderer allRenderer = halfWallPrefab.GetComponentInChildren<Renderer>();
                    if (allRenderer != null && allRenderer.sharedMaterial != null)
                    {
                        s_woodMaterial = allRenderer.sharedMaterial;
                        return s_woodMaterial;
                    }
                }
            }

            return fallbackMat;
        }

        private static Material GetStrawMaterial(Material fallbackMat)
        {
            if (s_strawMaterial != null) return s_strawMaterial;

            if (ZNetScene.instance != null)
            {
                GameObject rugPrefab = ZNetScene.instance.GetPrefab("rug_straw");
                if (rugPrefab != null)
                {
                    Renderer r = rugPrefab.GetComponentInChildren<Renderer>();
                    if (r != null && r.sharedMaterial != null)
                    {
                        s_strawMaterial = r.sharedMaterial;
                        return s_strawMaterial;
                    }
                }

                // Fallback to bed straw
                GameObject bedPrefab = ZNetScene.instance.GetPrefab("bed");
                if (bedPrefab != null)
                {
                    Renderer r = bedPrefab.GetComponentInChildren<Renderer>();
                    if (r != null && r.sharedMaterial != null)
                    {
                        s_strawMaterial = r.sharedMaterial;
                        return s_strawMaterial;
                    }
                }
            }

            // The final fallback is not cached, so each call that reaches it creates a new
            // Standard-shader Material.
            return fallbackMat ?? new Material(Shader.Find("Standard"));
        }

        private void OnInventoryChanged()
        {
            if (_isTroughVisualActive)
            {
                UpdateFeedFill();
            }
        }

        public void UpdateFeedFill()
        {
            if (_feedMoundObj == null || _container == null) return;

            // A null filter counts all items, whatever their type.
            int foodCount = TroughRegistry.CountAcceptableFood(_container, null);
            if (foodCount <= 0)
            {
                // A zero count hides the mound instead of leaving it at floor level.
                _feedMoundObj.SetActive(false);
                return;
            }

            _feedMoundObj.SetActive(true);

            // Raise the mound based on inventory food counts
            float feedFraction = Mathf.Clamp01(foodCount / 30f); // fully fills level at 30 items
            // Fill is capped at 1: 6 items give 0.2 and y = 0.20 + 0.24 × 0.2 = 0.248; 30 or more
            // give 0.44, about 0.1 below the 0.54 wall tops, with the dome peak about 0.084 above
            // that.
            float yPos = Mathf.Lerp(0.20f, 0.44f, feedFraction); // ascends from floor to near brim
            _feedMoundObj.transform.localPosition = new Vector3(0f, yPos, 0f);
        }
    }
}
