using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Enums;
using Hellmets.Core.ECS.Types;
using Hellmets.Game;
using Hellmets.Services.Interfaces;
using Reflex.Attributes;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Hellmets.UI.Screens
{
    /// <summary>
    /// In-match overlay: time, health, ammo, build order, the four hellmet slots, the minimap, the
    /// build wheel and the pause menu. Hidden until Init.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class IngameHud : MonoBehaviour
    {
        /// <summary>
        /// Must be injected before Awake runs, because Awake hands it to the PauseMenu.
        /// </summary>
        [Inject] private IConfirmationBox _confirmationBox;

        [Header("Minimap")]
        [SerializeField] private Color allyColor = Color.green;
        [SerializeField] private Color enemyColor = Color.red;
        [SerializeField] private Color neutralColor = Color.yellow;
        [SerializeField] private Color ownPositionColor = Color.white;

        private VisualElement _hud;
        private VisualElement _playerBadge;
        private Label _timeLabel;
        private Label _healthLabel;
        private Label _ammoLabel;
        private Label _buildOrderLabel;
        /// <summary>
        /// Always four slots. SetState ignores entries beyond index 3 and shows missing ones as
        /// empty.
        /// </summary>
        private readonly VisualElement[] _slots = new VisualElement[4];
        private readonly Label[] _slotHealthLabels = new Label[4];
        private readonly Label[] _slotWeaponLabels = new Label[4];
        private VisualElement _minimap;
        /// <summary>
        /// Dot pool. _minimapDotKinds[i] is the kind class currently on _minimapDots[i], or null
        /// for a dot that has none yet.
        /// </summary>
        private readonly List<VisualElement> _minimapDots = new List<VisualElement>();
        private readonly List<string> _minimapDotKinds = new List<string>();
        /// <summary>
        /// Dots 0 to _usedDots - 1 are shown in this pass; the rest stay hidden for reuse.
        /// </summary>
        private int _usedDots;
        /// <summary>
        /// Starts at 1 so AddDot never divides by zero before BuildMinimap sets the map size.
        /// </summary>
        private float _mapWidth = 1f;
        private float _mapDepth = 1f;

        public PauseMenu PauseMenu { get; private set; }

        public BuildWheel BuildWheel { get; private set; }

        private void Awake()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;
            _hud = root.AddBox("ingame-hud");

            var status = _hud.AddBox("ingame-status");
            _playerBadge = status.AddBox("player-badge");
            _timeLabel = status.AddLabel("time", "--:--");
            _healthLabel = status.AddLabel("health");
            _ammoLabel = status.AddLabel("ammo");
            _buildOrderLabel = status.AddLabel("build-order");

            var slotRow = _hud.AddBox("hellmet-slots");
            for (int i = 0; i < _slots.Length; ++i)
            {
                _slots[i] = slotRow.AddBox("hellmet-slot");
                _slotHealthLabels[i] = _slots[i].AddLabel("hellmet-slot-health");
                _slotWeaponLabels[i] = _slots[i].AddLabel("hellmet-slot-weapon");
            }

            _minimap = _hud.AddBox("minimap");
            BuildWheel = new BuildWheel(_hud);
            PauseMenu = new PauseMenu(root, _confirmationBox);
            // Stays hidden until Init.
            _hud.SetVisible(false);
        }

        /// <summary>
        /// Shows the HUD for a new match in the local player's colour.
        /// </summary>
        public void Init(Color playerColor, int?[] slots, int activeIndex)
        {
            _playerBadge.style.backgroundColor = playerColor;
            SetState(slots, activeIndex);
            _hud.SetVisible(true);
        }

        public void SetBuildOrder(BoxOrderType order, ItemType reward)
        {
            _buildOrderLabel.text = $"Bauauftrag: {order} ({reward})";
        }

        public void SetAmmo(int ammo) => _ammoLabel.text = $"Munition: {ammo}";

        public void SetHealth(int health) => _healthLabel.text = $"Leben: {health}";

        public void SetTime(string time) => _timeLabel.text = time;

        /// <summary>
        /// Fills the four hellmet slots: health in percent (null = empty slot), weapon and super
        /// marker where given, and marks the active one (-1 = none).
        /// </summary>
        public void SetState(int?[] healthPercents, int activeIndex, WeaponType[] weaponTypes = null, bool[] isSuper = null)
        {
            for (int i = 0; i < _slots.Length; ++i)
            {
                // A shorter array leaves the remaining slots empty.
                int? percent = i < healthPercents.Length ? healthPercents[i] : null;
                // When weaponTypes or isSuper is given, it must have an entry at every index that
                // has a health value, or the lookup throws.
                bool super = percent.HasValue && isSuper != null && isSuper[i];
                _slotHealthLabels[i].text = percent.HasValue ? percent + "%" : "";
                _slotWeaponLabels[i].text = percent.HasValue && weaponTypes != null
                    ? weaponTypes[i] + (super ? " (Super)" : "")
                    : "";
                _slots[i].EnableInClassList("hellmet-slot--empty", !percent.HasValue);
                // An activeIndex of -1, or anything outside 0 to 3, marks no slot.
                _slots[i].EnableInClassList("hellmet-slot--active", i == activeIndex);
                _slots[i].EnableInClassList("hellmet-slot--super", super);
            }
        }

        /// <summary>
        /// Takes the map size from the height map (one cell per world unit) and clears the dots.
        /// </summary>
        public void BuildMinimap(World world)
        {
            // Max(1, ...) keeps an empty height map from causing a division by zero in AddDot.
            _mapWidth = Mathf.Max(1, world._visualHeightMap.GetLength(0));
            _mapDepth = Mathf.Max(1, world._visualHeightMap.GetLength(1));
            _usedDots = 0;
            // With the count reset to 0, this hides every pooled dot until the next RenderMinimap.
            HideUnusedDots();
        }

        /// <summary>
        /// One dot per base house, tower, vehicle, hellmet on foot and item, coloured by whether
        /// its owner is allied with the local base, plus the observed position.
        /// </summary>
        public void RenderMinimap(World world, System.Numerics.Vector3 center)
        {
            // Dots are reused in the same order each pass, so a dot's kind class changes only when
            // the order of kinds changes.
            _usedDots = 0;
            foreach (BaseState playerBase in world._bases)
            {
                // Bases with id 0 get no dot. The house position's _y is used as the map z.
                if (playerBase._id != 0)
                    AddDot("base", playerBase._baseHousePosition._x, playerBase._baseHousePosition._y, OwnerColor(playerBase._id));
            }
            foreach (TowerState tower in world._towers)
                AddDot("tower", tower._position.X, tower._position.Z, OwnerColor(tower._ownerId));

            // One scratch struct serves every lookup. Its contents are used only when
            // GetHellmetById does not return -1.
            var driver = new HellmetState();
            foreach (VehicleState vehicle in world._vehicles)
            {
                bool driven = vehicle._driverId != 0 && world.GetHellmetById(vehicle._driverId, ref driver) != -1;
                // A vehicle with no driver, or whose driver id is not found, is shown in the
                // neutral colour.
                AddDot("vehicle", vehicle._position.X, vehicle._position.Z, driven ? OwnerColor(driver._playerId) : neutralColor);
            }
            foreach (HellmetState hellmet in world._hellmets)
            {
                // A hellmet in a vehicle is shown by the vehicle's dot.
                if (hellmet._vehicleId == 0)
                    AddDot("hellmet", hellmet._position.X, hellmet._position.Z, OwnerColor(hellmet._playerId));
            }
            foreach (ItemState item in world._items)
                AddDot("item", item._position.X, item._position.Z, neutralColor);

            // Added last, so this dot is the last used child and is drawn above the others.
            AddDot("self", center.X, center.Z, ownPositionColor);
            HideUnusedDots();
        }

        private Color OwnerColor(byte ownerId)
        {
            // Any other owner id needs MatchData.Instance to be set.
            if (ownerId == 0)
                return neutralColor;
            return MatchData.Instance.IsAlly(ownerId, MatchData.Instance.LocalBaseId) ? allyColor : enemyColor;
        }

        /// <summary>
        /// Places the next pooled dot; world z grows upwards on the map.
        /// </summary>
        private void AddDot(string kind, float x, float z, Color color)
        {
            // The pool grows only when every dot is in use, and it never shrinks.
            if (_usedDots == _minimapDots.Count)
            {
                VisualElement newDot = _minimap.AddBox("minimap-dot");
                // Absolute positioning makes the percent offsets relative to the minimap box.
                newDot.style.position = Position.Absolute;
                _minimapDots.Add(newDot);
                // A null kind makes the block below add the first kind class without removing one.
                _minimapDotKinds.Add(null);
            }

            VisualElement dot = _minimapDots[_usedDots];
            // The class list is touched only when the kind at this pool position differs from the
            // last pass.
            if (_minimapDotKinds[_usedDots] != kind)
            {
                if (_minimapDotKinds[_usedDots] != null)
                    dot.RemoveFromClassList("minimap-dot--" + _minimapDotKinds[_usedDots]);
                dot.AddToClassList("minimap-dot--" + kind);
                _minimapDotKinds[_usedDots] = kind;
            }
            // Example: with a width and depth of 48, x = 12 gives left 25% and z = 12 gives top
            // 75%. Positions off the map are clamped to its edge.
            dot.style.left = Length.Percent(Mathf.Clamp01(x / _mapWidth) * 100f);
            dot.style.top = Length.Percent((1f - Mathf.Clamp01(z / _mapDepth)) * 100f);
            dot.style.backgroundColor = color;
            dot.SetVisible(true);
            _usedDots++;
        }

        private void HideUnusedDots()
        {
            for (int i = _usedDots; i < _minimapDots.Count; ++i)
                _minimapDots[i].SetVisible(false);
        }
    }
}
