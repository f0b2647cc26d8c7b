using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Enums;
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace Hellmets.UI.Screens
{
    /// <summary>
    /// The box orders the weapon set offers, each with its reward; one of them is selected.
    /// </summary>
    public class BuildWheel
    {
        private readonly VisualElement _root;
        private readonly List<Label> _entries = new List<Label>();
        private BoxOrderType[] _orders = Array.Empty<BoxOrderType>();
        private int _selectedIndex;

        public BuildWheel(VisualElement parent)
        {
            _root = parent.AddBox("build-wheel");
        }

        /// <summary>
        /// The selected order; the default value while the weapon set offers none.
        /// </summary>
        public BoxOrderType Selected => _orders.Length == 0 ? default : _orders[_selectedIndex];

        public void SetWeaponSet(WeaponSet weaponSet)
        {
            _orders = weaponSet._orders ?? Array.Empty<BoxOrderType>();
            _selectedIndex = 0;
            _root.Clear();
            _entries.Clear();
            foreach (BoxOrderType order in _orders)
                _entries.Add(_root.AddLabel("build-wheel-entry", $"{order}: {weaponSet.GetReward(order)}"));
            Refresh();
        }

        /// <summary>
        /// Moves the selection to the next order, wrapping around.
        /// </summary>
        public void SelectNext()
        {
            if (_orders.Length == 0)
                return;
            _selectedIndex = (_selectedIndex + 1) % _orders.Length;
            Refresh();
        }

        private void Refresh()
        {
            for (int i = 0; i < _entries.Count; ++i)
                _entries[i].EnableInClassList("build-wheel-entry--selected", i == _selectedIndex);
        }
    }
}
