using Google.Protobuf;
using System;

namespace Renvito.Uplaydll
{
	[System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
	public sealed class ProductRsp : IMessage<ProductRsp>, IMessage, IEquatable<ProductRsp>, IDeepCloneable<ProductRsp>, IBufferMessage
	{
		private UnknownFieldSet _unknownFields;

		public static Google.Protobuf.MessageParser<ProductRsp> Parser => _parser ;

		/// <summary>
		/// The index must match this message's position in the file descriptor's message list.
		/// </summary>
		public static Google.Protobuf.Reflection.MessageDescriptor Descriptor => RenvitoDllReflection.Descriptor.MessageTypes[7] ;

		Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor => Descriptor ;

		public ProductRsp()
		{
		}

		/// <summary>
		/// Deep copy: each present sub-message and the unknown fields are cloned, so later changes
		/// to other do not show up here.
		/// </summary>
		public ProductRsp(ProductRsp other)
			: this()
		{
			getProductListRsp_ = ((other.getProductListRsp_ != null) ? other.getProductListRsp_.Clone() : null);
			productConsumeRsp_ = ((other.productConsumeRsp_ != null) ? other.productConsumeRsp_.Clone() : null);
			productAddedPush_ = ((other.productAddedPush_ != null) ? other.productAddedPush_.Clone() : null);
			productUpdatedPush_ = ((other.productUpdatedPush_ != null) ? other.productUpdatedPush_.Clone() : null);
			productTrackAddonRsp_ = ((other.productTrackAddonRsp_ != null) ? other.productTrackAddonRsp_.Clone() : null);
			_unknownFields = UnknownFieldSet.Clone(other._unknownFields);
		}

		public ProductRsp Clone()
		{
			ProductRsp result = new ProductRsp(this); return result;
		}

		public const int GetProductListRspFieldNumber = 1;
		GetProductListRsp getProductListRsp_;

		public GetProductListRsp GetProductListRsp
		{
			get
			{
				GetProductListRsp result = getProductListRsp_; return result;
			}
			// Null is allowed and clears the field.
			set
			{
				getProductListRsp_ = value;
			}
		}

		public const int ProductConsumeRspFieldNumber = 2;
		ProductConsumeRsp productConsumeRsp_;

		public ProductConsumeRsp ProductConsumeRsp
		{
			get
			{
				ProductConsumeRsp result = productConsumeRsp_; return result;
			}
			set
			{
				productConsumeRsp_ = value;
			}
		}

		public const int ProductAddedPushFieldNumber = 3;
		ProductAddedPush productAddedPush_;

		public ProductAddedPush ProductAddedPush
		{
			get
			{
				ProductAddedPush result = productAddedPush_; return result;
			}
			set
			{
				productAddedPush_ = value;
			}
		}

		public const int ProductUpdatedPushFieldNumber = 4;
		ProductUpdatedPush productUpdatedPush_;

		public ProductUpdatedPush ProductUpdatedPush
		{
			get
			{
				ProductUpdatedPush result = productUpdatedPush_; return result;
			}
			set
			{
				productUpdatedPush_ = value;
			}
		}

		public const int ProductTrackAddonRspFieldNumber = 5;
		ProductTrackAddonRsp productTrackAddonRsp_;

		public ProductTrackAddonRsp ProductTrackAddonRsp
		{
			get
			{
				ProductTrackAddonRsp result = productTrackAddonRsp_; return result;
			}
			set
			{
				productTrackAddonRsp_ = value;
			}
		}

		public override bool Equals(object other)
		{
			bool result = Equals(other as ProductRsp); return result;
		}

		public bool Equals(ProductRsp other)
		{
			if (other == null)
			{
				bool result = false; return result;
			}

			if (other == this)
			{
				bool result = true; return result;
			}

			// object.Equals treats two nulls as equal and a null and a non-null as unequal.
			if (!object.Equals(GetProductListRsp, other.GetProductListRsp))
			{
				bool result = false; return result;
			}

			if (!object.Equals(ProductConsumeRsp, other.ProductConsumeRsp))
			{
				bool result = false; return result;
			}

			if (!object.Equals(ProductAddedPush, other.ProductAddedPush))
			{
				bool result = false; return result;
			}

			if (!object.Equals(ProductUpdatedPush, other.ProductUpdatedPush))
			{
				bool result = false; return result;
			}

			if (!object.Equals(ProductTrackAddonRsp, other.ProductTrackAddonRsp))
			{
				bool result = false; return result;
			}

			// Unknown fields take part in equality, so two messages that differ only in
			// unrecognised data are not equal.
			bool result2 = object.Equals(_unknownFields, other._unknownFields); return result2;
		}

		public override int GetHashCode()
		{
			// XOR of the same fields that Equals compares, so equal messages get equal hashes.
			int hash = 1;
			if (getProductListRsp_ != null)
			{
				hash ^= GetProductListRsp.GetHashCode();
			}

			if (productConsumeRsp_ != null)
			{
				hash ^= ProductConsumeRsp.GetHashCode();
			}

			if (productAddedPush_ != null)
			{
				hash ^= ProductAddedPush.GetHashCode();
			}

			if (productUpdatedPush_ != null)
			{
				hash ^= ProductUpdatedPush.GetHashCode();
			}

			if (productTrackAddonRsp_ != null)
			{
				hash ^= ProductTrackAddonRsp.GetHashCode();
			}

			if (_unknownFields != null)
			{
				hash ^= _unknownFields.GetHashCode();
			}

			int result = hash; return result;
		}

		public override string ToString()
		{
			string result = JsonFormatter.ToDiagnosticString(this); return result;
		}

		public void WriteTo(CodedOutputStream output)
		{
			output.WriteRawMessage(this);
		}

		void IBufferMessage.InternalWriteTo(ref WriteContext output)
		{
			// Null means the field is absent, and nothing is written for it. Fields go out in
			// ascending field number, then unknown fields, and the byte count must match
			// CalculateSize.
			if (getProductListRsp_ != null)
			{
				// 10 = field 1 << 3 | wire type 2 (length-delimited).
				output.WriteRawTag(10);
				output.WriteMessage(GetProductListRsp);
			}

			if (productConsumeRsp_ != null)
			{
				output.WriteRawTag(18);
				output.WriteMessage(ProductConsumeRsp);
			}

			if (productAddedPush_ != null)
			{
				output.WriteRawTag(26);
				output.WriteMessage(ProductAddedPush);
			}

			if (productUpdatedPush_ != null)
			{
				output.WriteRawTag(34);
				output.WriteMessage(ProductUpdatedPush);
			}

			if (productTrackAddonRsp_ != null)
			{
				output.WriteRawTag(42);
				output.WriteMessage(ProductTrackAddonRsp);
			}

			if (_unknownFields != null)
			{
				_unknownFields.WriteTo(ref output);
			}
		}

		public int CalculateSize()
		{
			int size = 0;
			if (getProductListRsp_ != null)
			{
				// Field numbers below 16 encode their tag in one byte, hence the 1.
				// ComputeMessageSize adds the length prefix and the body.
				size += 1 + CodedOutputStream.ComputeMessageSize(GetProductListRsp);
			}

			if (productConsumeRsp_ != null)
			{
				size += 1 + CodedOutputStream.ComputeMessageSize(ProductConsumeRsp);
			}

			if (productAddedPush_ != null)
			{
				size += 1 + CodedOutputStream.ComputeMessageSize(ProductAddedPush);
			}

			if (productUpdatedPush_ != null)
			{
				size += 1 + CodedOutputStream.ComputeMessageSize(ProductUpdatedPush);
			}

			if (productTrackAddonRsp_ != null)
			{
				size += 1 + CodedOutputStream.ComputeMessageSize(ProductTrackAddonRsp);
			}

			if (_unknownFields != null)
			{
				size += _unknownFields.CalculateSize();
			}

			int result = size; return result;
		}

		public void MergeFrom(ProductRsp other)
		{
			// Merging from null is a no-op.
			if (other == null)
			{
				return;
			}

			// Present sub-messages are merged field by field into existing ones rather than
			// swapped in. Fields absent in other leave this message's values untouched.
			if (other.getProductListRsp_ != null)
			{
				if (getProductListRsp_ == null)
				{
					GetProductListRsp = new GetProductListRsp();
				}

				GetProductListRsp.MergeFrom(other.GetProductListRsp);
			}

			if (other.productConsumeRsp_ != null)
			{
				if (productConsumeRsp_ == null)
				{
					ProductConsumeRsp = new ProductConsumeRsp();
				}

				ProductConsumeRsp.MergeFrom(other.ProductConsumeRsp);
			}

			if (other.productAddedPush_ != null)
			{
				if (productAddedPush_ == null)
				{
					ProductAddedPush = new ProductAddedPush();
				}

				ProductAddedPush.MergeFrom(other.ProductAddedPush);
			}

			if (other.productUpdatedPush_ != null)
			{
				if (productUpdatedPush_ == null)
				{
					ProductUpdatedPush = new ProductUpdatedPush();
				}

				ProductUpdatedPush.MergeFrom(other.ProductUpdatedPush);
			}

			if (other.productTrackAddonRsp_ != null)
			{
				if (productTrackAddonRsp_ == null)
				{
					ProductTrackAddonRsp = new ProductTrackAddonRsp();
				}

				ProductTrackAddonRsp.MergeFrom(other.ProductTrackAddonRsp);
			}

			_unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
		}

		public void MergeFrom(CodedInputStream input)
		{
			input.ReadRawMessage(this);
		}

		void IBufferMessage.InternalMergeFrom(ref ParseContext input)
		{
			uint num;
			// A zero tag means the input is exhausted. An end-group tag (wire type 4) ends this
			// message when it is nested as a group, so the loop stops without consuming further
			// fields.
			while ((num = input.ReadTag()) != 0)
			{
				if ((num & 7u) == 4)
				{
					break;
				}

				// Tags are split around 18 only to shorten the chain of comparisons. Each tag is
				// (field number << 3) | 2, so 10, 18, 26, 34 and 42 are fields 1 to 5 as
				// length-delimited messages.
				if (num <= 18)
				{
					if (num == 10)
					{
						// A repeated occurrence of the same field merges into the existing
						// sub-message instead of replacing it, as protobuf requires for singular
						// message fields.
						if (getProductListRsp_ == null)
						{
							GetProductListRsp = new GetProductListRsp();
						}

						input.ReadMessage(GetProductListRsp);
						continue;
					}

					if (num == 18)
					{
						if (productConsumeRsp_ == null)
						{
							ProductConsumeRsp = new ProductConsumeRsp();
						}

						input.ReadMessage(ProductConsumeRsp);
						continue;
					}
				}
				else
				{
					if (num == 26)
					{
						if (productAddedPush_ == null)
						{
							ProductAddedPush = new ProductAddedPush();
						}

						input.ReadMessage(ProductAddedPush);
						continue;
					}

					if (num == 34)
					{
						if (productUpdatedPush_ == null)
						{
							ProductUpdatedPush = new ProductUpdatedPush();
						}

						input.ReadMessage(ProductUpdatedPush);
						continue;
					}

					if (num == 42)
					{
						if (productTrackAddonRsp_ == null)
						{
							ProductTrackAddonRsp = new ProductTrackAddonRsp();
						}

						input.ReadMessage(ProductTrackAddonRsp);
						continue;
					}
				}

				// Any other tag is kept verbatim in _unknownFields, so it survives a later
				// WriteTo.
				_unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
			}
		}

		private static readonly MessageParser<ProductRsp> _parser = new MessageParser<ProductRsp>(() => new ProductRsp());
	}
}
