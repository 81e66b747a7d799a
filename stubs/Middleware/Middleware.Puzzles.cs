// Stand-in for the tweening library's (DG.Tweening) members that the puzzle mini-games read: the
// object a tween animates.
