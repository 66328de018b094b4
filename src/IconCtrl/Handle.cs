/*
 * Draws a small marker for one point of an owning Element and passes the user's actions on that
 * marker back to the owner. Mouse clicks and the shared Delete menu are forwarded to the owner by
 * the handle's ID. The handle's point is kept as the center of its ScaleTransform, so scaling
 * never moves that point, and Move, SetPosition, GetPosition and TagAnchor all read it from there.
 * While tagged to an Anchor, the handle keeps its offset from that anchor in _dx/_dy, and Save and
 * GenSvg write this offset out. Move only reports new coordinates; EndMove or SetPosition then
 * calls HandleMoveEnd on the owner to finish the move.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Xml;
using System.Windows.Controls;
using System.Windows.Data;

namespace IconCtrl
{
	//
	// Handle is a peg to control the shape of an element.
	//
	public class Handle : BaseObj
	{
		/// <summary>
		/// One menu is shared by every deletable handle and is built by the first one created, so
		/// its Click handler belongs to that first handle; item_Click therefore finds the clicked
		/// handle through PlacementTarget instead of using this.
		/// </summary>
		private static ContextMenu	s_contextMenu = null;

		private Element	_owner;
		private string	_id;
		private System.Windows.Shapes.Rectangle	_rect;
		private System.Windows.Shapes.Ellipse	_ellipse;
		private ScaleTransform	_sform;
		private Anchor	_anchor;
		/// <summary>
		/// Offset of the handle point from its tagged anchor's X/Y, set by TagAnchor and Update and
		/// written out by Save and GenSvg.
		/// </summary>
		private double	_dx;
		private double	_dy;
		private bool	_insert;
		private bool	_deletable;
		private bool	_resize;
		private bool	_rotate;
		/// <summary>
		/// True only while Highlight has put a parentless handle onto the current layer, so turning
		/// the highlight off removes only what it added.
		/// </summary>
		private bool	_temporary;

		//
		// Constructor.
		//
		public Handle(Element owner, string ID, double x, double y, bool anchored, int mode = 0)
		{
			_owner = owner;
			_id = ID;
			// mode is a bit set: 1 deletable, 2 insert, 4 resize, 8 rotate; for example mode 5
			// gives a deletable resize handle.
			_deletable = ((mode & 1) != 0);
			_insert = ((mode & 2) != 0);
			_resize = ((mode & 4) != 0);
			_rotate = ((mode & 8) != 0);
			this.Cursor = Cursors.SizeAll;
			// scale transformation to fix handle size
			_sform = new ScaleTransform();
			// Both scale factors are bound to the LabelScale value, so the marker's drawn size
			// follows that setting, and the scale center keeps the point itself fixed.
			Binding	sb = new Binding();
			sb.XPath = "/Attributes/LabelScale";
			BindingOperations.SetBinding(_sform, ScaleTransform.ScaleXProperty, sb);
			BindingOperations.SetBinding(_sform, ScaleTransform.ScaleYProperty, sb);
			// The center doubles as the handle's stored position and is read back by GetPosition,
			// Move and TagAnchor.
			_sform.CenterX = x;
			_sform.CenterY = y;
			this.RenderTransform = _sform;
			// initialize
			if (_rotate == true)	// rotation handle
			{
				_ellipse = new System.Windows.Shapes.Ellipse();
				Canvas.SetLeft(_ellipse, x - 6);
				Canvas.SetTop(_ellipse, y - 6);
				_ellipse.Width = 12;
				_ellipse.Height = 12;
				_ellipse.Stroke = Brushes.Green;
				_ellipse.Fill = Brushes.White;
				this.Children.Add(_ellipse);
			}
			else
			{
				_rect = new System.Windows.Shapes.Rectangle();
				// Half-size: resize squares are 12x12 and others 8x8; for a resize handle at x=100
				// the left edge is 94.
				int	r = _resize ? 6 : 4;
				Canvas.SetLeft(_rect, x - r);
				Canvas.SetTop(_rect, y - r);
				_rect.Width = r * 2;
				_rect.Height = r * 2;
				// Pink fill marks a point that is anchored.
				_rect.Fill = anchored ? Brushes.Pink : Brushes.White;
				if (_resize == true)
				{
					_rect.Stroke = Brushes.ForestGreen;
				}
				else
				{
					// Stroke color tells the kind: forest green for resize, blue for insert, red
					// for an ordinary point.
					_rect.Stroke = _insert ? Brushes.Blue : Brushes.Red;
				}
				this.Children.Add(_rect);
			}
			this.MouseLeftButtonDown += new MouseButtonEventHandler(Handle_MouseLeftButtonDown);
			this.MouseRightButtonDown += new MouseButtonEventHandler(Handle_MouseRightButtonDown);
			this.MouseEnter += new MouseEventHandler(Handle_MouseEnter);
			this.MouseLeave += new MouseEventHandler(Handle_MouseLeave);
			this.ToolTip = ID;
			if (_deletable == true)
			{
				if (s_contextMenu == null)
				{
					s_contextMenu = new ContextMenu();
					MenuItem	item = new MenuItem();
					item.Header = "Delete";
					item.Click += new RoutedEventHandler(item_Click);
					s_contextMenu.Items.Add(item);
				}
				this.ContextMenu = s_contextMenu;
			}
		}

		//
		// MenuItem click event handler.
		//
		private void item_Click(object sender, RoutedEventArgs e)
		{
			// The sender is the shared menu item, so the target handle comes from the menu's
			// PlacementTarget; its owner is treated as a PolyElement.
			MenuItem	item = sender as MenuItem;
			ContextMenu	menu = item.Parent as ContextMenu;
			Handle	handle = menu.PlacementTarget as Handle;
			(handle.Owner as PolyElement).DeletePoint(handle.ID);
		}

		//
		// Mouse leave event handler.
		//
		private void Handle_MouseLeave(object sender, MouseEventArgs e)
		{
			// Leaving undoes what MouseEnter highlighted: the tagged anchor and, for a rotation
			// handle on a PolyElement, the rotate handle display.
			if (_anchor != null)
				_anchor.Highlight(false);
			if (_rotate == true && _owner is PolyElement)
			{
				(_owner as PolyElement).ShowRotateHandle(false);
			}
		}

		//
		// Mouse enter event handler.
		//
		private void Handle_MouseEnter(object sender, MouseEventArgs e)
		{
			if (_anchor != null)
				_anchor.Highlight(true);
			if (_rotate == true && _owner is PolyElement)
			{
				(_owner as PolyElement).ShowRotateHandle(true);
			}
		}

		//
		// MouseRightButtonDown event handler.
		//
		private void Handle_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			// insert, scale and rotate handles stand for no point: they are not offered for tagging;
			// a deletable vertex keeps its right-click for its Delete menu
			if (_deletable == false && _insert == false && _resize == false && _rotate == false)
				_owner.HandleQuery(_id);
		}

		//
		// ID property.
		//
		public string ID
		{
			get
			{
				return _id;
			}
		}

		//
		// Owner property.
		//
		public Element Owner
		{
			get
			{
				return _owner;
			}
		}

		// 
		// Event handler for MouseLeftButtonDown event.
		//
		private void Handle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// The owner decides what selecting this point means, given only its ID.
			_owner.HandleSelected(_id);
		}

		//
		// Anchor property.
		//
		public Anchor Anchor
		{
			get
			{
				return _anchor;
			}
		}

		//
		// Updates the handle position.
		//
		public void Update(double x, double y, bool anchored)
		{
			// Keeps the anchor offset current as the point moves; with the anchor at (10,20) and
			// the handle moved to (15,20), the offset becomes (5,0).
			if (_anchor != null)
			{
				_dx = x - _anchor.X;
				_dy = y - _anchor.Y;
			}
			_sform.CenterX = x;
			_sform.CenterY = y;
			if (_rect != null)
			{
				int	r = _resize ? 6 : 4;
				Canvas.SetLeft(_rect, x - r);
				Canvas.SetTop(_rect, y - r);
				_rect.Fill = anchored ? Brushes.Pink : Brushes.White;
			}
			else if (_ellipse != null)
			{
				Canvas.SetLeft(_ellipse, x - 6);
				Canvas.SetTop(_ellipse, y - 6);
			}
		}

		//
		// Updates the handle position inside a group.
		//
		public void UpdatePosition(bool yvalue, double value)
		{
			// Moves only one axis and places the square with the 4-pixel half-size of a plain
			// handle.
			if (yvalue == true)
			{
				_sform.CenterY = value;
				Canvas.SetTop(_rect, value - 4);
			}
			else
			{
				_sform.CenterX = value;
				Canvas.SetLeft(_rect, value - 4);
			}
		}

		//
		// Assigns the anchor.
		//
		public void TagAnchor(Anchor anchor)
		{
			// Untags the old anchor only when it differs, so tagging the same anchor again does
			// not untag it.
			if (_anchor != null && _anchor != anchor)
				_anchor.UntagHandle(this);		// re-tagged: the old anchor lets it go
			anchor.TagHandle(this);
			_anchor = anchor;
			// The offset is taken from the current center; a center of (30,40) and an anchor at
			// (25,40) give dx 5 and dy 0.
			_dx = _sform.CenterX - anchor.X;
			_dy = _sform.CenterY - anchor.Y;
		}

		//
		// Removes the anchor.
		//
		public void UntagAnchor()
		{
			if (_anchor != null)
			{
				// The offsets are left as they were after untagging.
				_anchor.UntagHandle(this);
				_anchor = null;
			}
		}

		//
		// Gets the position of the handle.
		//
		public void GetPosition(out double x, out double y)
		{
			x = _sform.CenterX;
			y = _sform.CenterY;
		}

		//
		// Sets the position of the handle.
		//
		public void SetPosition(bool yvalue, double value)
		{
			// value is an anchor coordinate, and adding the offset turns it back into a handle
			// coordinate; with an anchor y of 50 and dy -3, the point moves to y 47 and x is
			// unchanged. The move is finished at once.
			if (yvalue == true)
			{
				_owner.HandleMove(_id, _sform.CenterX, value + _dy);
			}
			else
			{
				_owner.HandleMove(_id, value + _dx, _sform.CenterY);
			}
			_owner.HandleMoveEnd(_id);
		}

		//
		// Moves the handle position and updates the owner geomerty.
		//
		public void Move(double dx, double dy)
		{
			// Relative move that is not finished here; callers end a drag with EndMove.
			_owner.HandleMove(_id, _sform.CenterX + dx, _sform.CenterY + dy);
		}

		//
		// Ends the moving and updates the xml data.
		//
		public void EndMove()
		{
			_owner.HandleMoveEnd(_id);
			// After the owner records the move, all of its handles are redrawn.
			_owner.RefreshHandles();
		}

		//
		// Saves the hande as a data node.
		//
		public void Save(XmlNode root, string elementindex, XmlNamespaceManager nsmgr)
		{
			// The node uses the namespace mapped to prefix "y" in nsmgr, and the invariant number
			// format keeps "." as the decimal mark in every locale.
			XmlNode	node = root.OwnerDocument.CreateElement("Handle", nsmgr.LookupNamespace("y"));
			AddAttribute(node, "owner", elementindex);
			AddAttribute(node, "id", _id);
			AddAttribute(node, "dx", _dx.ToString(CultureInfo.InvariantCulture.NumberFormat));
			AddAttribute(node, "dy", _dy.ToString(CultureInfo.InvariantCulture.NumberFormat));
			root.AppendChild(node);
		}

		//
		// Generates a svg node.
		//
		public string GenSvg(string elementindex)
		{
			return "<handle " +
					"owner=\"" + elementindex + "\" " +
					"id=\"" + _id + "\" " +
					"dx=\"" + _dx.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" " +
					"dy=\"" + _dy.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" " +
					"/>";
		}

		//
		// Set offset info directory.
		//
		public void SetOffset(double dx, double dy)
		{
			// Sets the offsets directly, with no anchor involved.
			_dx = dx;
			_dy = dy;
		}

		//
		// Gets offset info directory.
		//
		public void GetOffset(out double dx, out double dy)
		{
			dx = _dx;
			dy = _dy;
		}

		//
		// Highlights the handle.
		//
		public void Highlight(bool bOn)
		{
			// A handle with no parent is shown for the moment by adding it to the current layer.
			// Turning the highlight off resets the stroke to red with thickness 1, the look of an
			// ordinary point handle.
			if (bOn == true)
			{
				_rect.Stroke = Brushes.Blue;
				_rect.StrokeThickness = 3;
				if (this.Parent == null)
				{
					_temporary = true;
					_owner.Control.CurLayer.Children.Add(this);
				}
			}
			else
			{
				if (_temporary == true)
				{
					_temporary = false;
					_owner.Control.CurLayer.Children.Remove(this);
				}
				_rect.Stroke = Brushes.Red;
				_rect.StrokeThickness = 1;
			}
		}
	}
}
