// Stand-in for ThinkSharp.FeatureTouring (guided tours), which no registry here serves.
// Only the members the client uses. A started tour is kept with its current step, and the
// navigator moves it on; no pop-up is shown.
namespace ThinkSharp.FeatureTouring.Models
{
    /// <summary>
    /// Where a step's pop-up sits beside its element.
    /// </summary>
    public enum Placement
    {
        Right,
        Bottom
    }

    /// <summary>
    /// One step of a tour: the element it points at, its header and content.
    /// </summary>
    public class Step
    {
        public Step(string elementId, object header, object content)
        {
            ElementID = elementId;
            Header = header;
            Content = content;
        }

        public string ElementID { get; }
        public object Header { get; }
        public object Content { get; }
        public bool ShowNextButton { get; set; }
        public object Tag { get; set; }
    }

    /// <summary>
    /// A named list of steps.
    /// </summary>
    public class Tour
    {
        public string Name { get; set; }
        public bool ShowNextButtonDefault { get; set; }
        public Step[] Steps { get; set; }

        /// <summary>
        /// Makes this the running tour, on its first step.
        /// </summary>
        public void Start()
        {
            Navigation.FeatureTour.Run(this);
        }
    }
}

namespace ThinkSharp.FeatureTouring.Navigation
{
    using ThinkSharp.FeatureTouring.Models;

    /// <summary>
    /// Moves the running tour on.
    /// </summary>
    public interface ITourNavigator
    {
        /// <summary>
        /// Returns a navigator that acts only while the running tour is on the step with this
        /// element id.
        /// </summary>
        ITourNavigator IfCurrentStepEquals(string elementId);

        /// <summary>
        /// Goes to the next step; after the last step the tour ends.
        /// </summary>
        void GoNext();
    }

    /// <summary>
    /// The running tour.
    /// </summary>
    public static class FeatureTour
    {
        private static Tour _tour;
        private static int _step;

        internal static void Run(Tour tour)
        {
            _tour = tour;
            _step = 0;
        }

        public static ITourNavigator GetNavigator()
        {
            return new Navigator(true);
        }

        private class Navigator : ITourNavigator
        {
            private readonly bool _active;

            public Navigator(bool active)
            {
                _active = active;
            }

            public ITourNavigator IfCurrentStepEquals(string elementId)
            {
                bool onStep = _tour != null && _tour.Steps != null && _step < _tour.Steps.Length && _tour.Steps[_step].ElementID == elementId;
                return new Navigator(_active && onStep);
            }

            public void GoNext()
            {
                if (!_active || _tour == null)
                {
                    return;
                }
                _step++;
                if (_tour.Steps == null || _step >= _tour.Steps.Length)
                {
                    _tour = null;
                }
            }
        }
    }
}
