/*
 * Swaps a container's look: when the container is flagged as a trough and both config switches are
 * on, the chest's own renderers are disabled and a generated child with the trough frame and feed
 * mound is shown. The state is pulled from TroughRegistry.IsTrough at Start and then once per
 * second, and TroughRegistry.ToggleTrough can also push a change straight through SetVisualState.
 * The mound's height follows the container's total item count and is refreshed on each inventory
 * change event while the trough look is active. _isTroughVisualActive holds the last state
 * applied, so repeated calls with the same state return early.
 */
using System;
using UnityEngine;
using VikingHusbandry.Configuration;

namespace VikingHusbandry.Features.Trough
{
    public class TroughVisualizer : MonoBehaviour
    {
        private Container _container;
        private GameObject _troughVisualObj;
        private GameObject _feedMoundObj;
        private bool _isTroughVisualActive = false;
        private Renderer[] _chestRenderers = Array.Empty<Renderer>();
        private float _syncTimer = 0f;

        /// <summary>
        /// Shared by all instances once the straw prefab's material is found. A fallback material
        /// is never stored here.
        /// </summary>
        private static Material s_strawMaterial;

        public static TroughVisualizer Get(Container container)
        {
            // The !container check catches Unity objects that are destroyed but still referenced.
            if (container == null || !container) return null;
            return container.GetComponent<TroughVisualizer>();
        }

        /// <summary>
        /// Adds at most one visualizer to a container, and repeated calls return the existing one.
        /// </summary>
        public static TroughVisualizer EnsureAttached(Container container)
        {
            if (container == null || !container) return null;
            var viz = container.GetComponent<TroughVisualizer>();
            if (viz == null)
            {
                viz = container.gameObject.AddComponent<TroughVisualizer>();
            }
            return viz;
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
                _container.GetInventory().m_onChanged += OnInventoryChanged;
            }
            // Passing true forces the first SetVisualState call through even when the wanted state
            // equals the initial false, so the chest renderers are set explicitly.
            SyncVisualState(true);
        }

        /// <summary>
        /// Unsubscribes the handler added in Start and destroys the generated hierarchy together
        /// with its children.
        /// </summary>
        private void OnDestroy()
        {
            if (_container != null && _container && _container.GetInventory() != null)
            {
                _container.GetInventory().m_onChanged -= OnInventoryChanged;
            }
            if (_troughVisualObj != null)
            {
                UnityEngine.Object.Destroy(_troughVisualObj);
                _troughVisualObj = null;
            }
        }

        /// <summary>
        /// Prefers renderers under a child named "New" and otherwise takes every renderer below
        /// this object, including inactive ones. Awake calls this before the trough model exists,
        /// so the first scan finds no generated renderers.
        /// </summary>
        private void CacheChestRenderers()
        {
            // Vanilla chest structure has "New" container object housing its mesh
            Transform newChest = transform.Find("New");
            if (newChest != null)
            {
                _chestRenderers = newChest.GetComponentsInChildren<Renderer>(true);
            }
            else
            {
                _chestRenderers = GetComponentsInChildren<Renderer>(true);
            }
        }

        /// <summary>
        /// Polling once per second picks up flag or config changes that raise no event here.
        /// </summary>
        private void Update()
        {
            if (_container == null) return;
            
            _syncTimer += Time.deltaTime;
            if (_syncTimer >= 1.0f)
            {
                _syncTimer = 0f;
                SyncVisualState(false);
            }
        }

        public void SyncVisualState(bool immediate = false)
        {
            if (_container == null) return;
            
            bool shouldBeTrough = ModConfig.ModEnabled.Value && 
                                  ModConfig.EnableTroughs.Value && 
                                  TroughRegistry.IsTrough(_container);
                                  
            SetVisualState(shouldBeTrough, immediate);
        }

        public void SetVisualState(bool isTrough, bool force = false)
        {
            if (isTrough == _isTroughVisualActive && !force) return;
            _isTroughVisualActive = isTrough;

            // Turning the look on builds the model the first time, then hides the chest and sizes
            // the mound. Turning it off only deactivates the model, so the built objects are kept
            // for reuse.
            if (isTrough)
            {
                EnsureTroughModelBuilt();
                
                if (_troughVisualObj != null) _troughVisualObj.SetActive(true);
                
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
        /// Disables the chest renderers again if they were re-enabled while the trough look is
        /// active. The cached state is left unchanged.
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
            // A later re-scan that falls back to all child renderers would include the generated
            // VH_ renderers. The name check below skips them, so the trough itself is never
            // hidden.
            if (_chestRenderers == null || _chestRenderers.Length == 0)
            {
                CacheChestRenderers();
            }
            
            if (_chestRenderers == null) return;
            
            foreach (var r in _chestRenderers)
            {
                if (r != null && r.gameObject != null)
                {
                    // Exclude our generated child visual models from toggling
                    if (r.transform.IsChildOf(transform) && r.gameObject.name.StartsWith("VH_"))
                    {
                        continue;
                    }
                    r.enabled = visible;
                }
            }
        }

        /// <summary>
        /// Builds the model once. Children are parented with zero local offset and rotation, so
        /// they follow the chest's transform.
        /// </summary>
        private void EnsureTroughModelBuilt()
        {
            if (_troughVisualObj != null) return;

            _troughVisualObj = new GameObject("VH_TroughVisual");
            _troughVisualObj.transform.SetParent(transform, false);
            _troughVisualObj.transform.localPosition = Vector3.zero;
            _troughVisualObj.transform.localRotation = Quaternion.identity;

            // Reuse the chest's material if possible
            Material baseMat = null;
            // The first chest renderer that has a material supplies the frame's material. If none
            // has one, the frame renderer gets no material assigned.
            foreach (var r in _chestRenderers)
            {
                if (r != null && r.sharedMaterial != null)
                {
                    baseMat = r.sharedMaterial;
                    break;
                }
            }

            // 1. Trough wooden frame
            GameObject frameObj = new GameObject("VH_TroughFrame");
            frameObj.transform.SetParent(_troughVisualObj.transform, false);
            frameObj.transform.localPosition = Vector3.zero;
            frameObj.transform.localRotation = Quaternion.identity;

            MeshFilter frameMf = frameObj.AddComponent<MeshFilter>();
            frameMf.sharedMesh = TroughMeshBuilder.GetOrCreateTroughMesh();

            MeshRenderer frameMr = frameObj.AddComponent<MeshRenderer>();
            if (baseMat != null)
            {
                frameMr.sharedMaterial = baseMat;
            }

            // 2. Feed straw mound overlay
            _feedMoundObj = new GameObject("VH_FeedMound");
            _feedMoundObj.transform.SetParent(_troughVisualObj.transform, false);
            // 0.22 is the top of the frame's floor. UpdateFeedFill replaces this height as soon as
            // there is food.
            _feedMoundObj.transform.localPosition = new Vector3(0f, 0.22f, 0f);
            _feedMoundObj.transform.localRotation = Quaternion.identity;

            MeshFilter feedMf = _feedMoundObj.AddComponent<MeshFilter>();
            feedMf.sharedMesh = TroughMeshBuilder.GetOrCreateFeedMesh();

            MeshRenderer feedMr = _feedMoundObj.AddComponent<MeshRenderer>();
            feedMr.sharedMaterial = GetStrawMaterial(baseMat);
        }

        /// <summary>
        /// Looks up the straw rug prefab through ZNetScene and caches its renderer's material.
        /// Otherwise it returns fallbackMat, or a new Standard-shader material if that is null.
        /// Neither fallback is cached, so a later call tries the prefab again.
        /// </summary>
        private Material GetStrawMaterial(Material fallbackMat)
        {
            if (s_strawMaterial != null) return s_strawMaterial;

            if (ZNetScene.instance != null)
            {
                GameObject strawPrefab = ZNetScene.instance.GetPrefab("rug_straw");
                if (strawPrefab != null)
                {
                    Renderer strawRen = strawPrefab.GetComponentInChildren<Renderer>();
                    if (strawRen != null && strawRen.sharedMaterial != null)
                    {
                        s_strawMaterial = strawRen.sharedMaterial;
                        return s_strawMaterial;
                    }
                }
            }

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
            
            // The null filter counts every item in the container, not only food.
            int foodCount = TroughRegistry.CountAcceptableFood(_container, null);
            // An empty container hides the mound entirely rather than lowering it to 0.2.
            if (foodCount <= 0)
            {
                _feedMoundObj.SetActive(false);
            }
            else
            {
                _feedMoundObj.SetActive(true);
                
                // Mound rises with the item count, reaching full height at 30 units
                float fillPercent = Mathf.Clamp01(foodCount / 30f);
                float yPos = Mathf.Lerp(0.2f, 0.44f, fillPercent);
                _feedMoundObj.transform.localPosition = new Vector3(0f, yPos, 0f);
            }
        }
    }
}
