/*
 * Callbacks for swipe gestures on a view: one for each of four directions, plus one for when
 * nothing was swiped.
 */
using Xamarin.Forms;

namespace BRINOFEN.Base.Events.CustomEventListeners
{
    public interface ISwipeCallBack
    {
        void onLeftSwipe(View view);

        void onRightSwipe(View view);

        void onTopSwipe(View view);

        void onBottomSwipe(View view);

        void onNothingSwiped(View view);
    }
}
