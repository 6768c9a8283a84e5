/*
 * Wraps a view so that a pinch scales its content between 1 and 4 times. A swipe in any of four
 * directions calls the matching ISwipeCallBack method, passing this container. Each pinch scales
 * from the content's scale at the moment that gesture started.
 */
using Xamarin.Forms;

namespace BRINOFEN.Base.Events.CustomEventListeners
{
    /// <summary>
    /// Holds a view that can be pinched to zoom (scale 1 to 4); swipes are reported to the
    /// ISwipeCallBack given.
    /// </summary>
    public class ZoomContainer : ContentView
    {
        readonly ISwipeCallBack _callBack;
        /// <summary>
        /// The content's scale when the current pinch began. Each Running update multiplies it by
        /// e.Scale and clamps the result: from 2, a scale of 3 gives 6, clamped to 4; a scale of
        /// 0.25 gives 0.5, raised to 1.
        /// </summary>
        double _startScale = 1;

        public ZoomContainer(ISwipeCallBack callBack)
        {
            _callBack = callBack;

            var pinch = new PinchGestureRecognizer();
            pinch.PinchUpdated += OnPinchUpdated;
            GestureRecognizers.Add(pinch);

            // Adds one recognizer per direction, all routed to OnSwiped, which picks the callback
            // from e.Direction.
            foreach (var direction in new[] { SwipeDirection.Left, SwipeDirection.Right, SwipeDirection.Up, SwipeDirection.Down })
            {
                var swipe = new SwipeGestureRecognizer { Direction = direction };
                swipe.Swiped += OnSwiped;
                GestureRecognizers.Add(swipe);
            }
        }

        void OnSwiped(object sender, SwipedEventArgs e)
        {
            switch (e.Direction)
            {
                case SwipeDirection.Left: _callBack.onLeftSwipe(this); break;
                case SwipeDirection.Right: _callBack.onRightSwipe(this); break;
                case SwipeDirection.Up: _callBack.onTopSwipe(this); break;
                case SwipeDirection.Down: _callBack.onBottomSwipe(this); break;
                default: _callBack.onNothingSwiped(this); break;
            }
        }

        void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            // With no content there is nothing to scale, and the stored start scale is left
            // unchanged.
            if (Content == null)
                return;
            if (e.Status == GestureStatus.Started)
                _startScale = Content.Scale;
            else if (e.Status == GestureStatus.Running)
                Content.Scale = System.Math.Max(1, System.Math.Min(4, _startScale * e.Scale));
        }
    }
}
