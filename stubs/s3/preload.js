// Stand-in for S3: a preload for the npm package s3rver (node -r ./preload.js node_modules/.bin/s3rver ...).
// It registers the Uploader's access key pair with s3rver's account, and decodes request bodies that
// the AWS SDK sends aws-chunked (x-amz-content-sha256: STREAMING-...) before s3rver stores them.
'use strict';

const { Transform } = require('stream');
const AWSAccount = require('s3rver/lib/models/account');
const FilesystemStore = require('s3rver/lib/stores/filesystem');

AWSAccount.DUMMY_ACCOUNT.createKeyPair('YOUR_AWS_ACCESS_KEY_ID', 'YOUR_AWS_SECRET_ACCESS_KEY');

// Each chunk is "<hex size>[;chunk-signature=...]\r\n<data>\r\n"; a chunk of size 0 ends the body,
// and what follows it (trailing checksums) is dropped.
function decodeChunks() {
  let buffer = Buffer.alloc(0);
  let remaining = -1;
  let ended = false;
  return new Transform({
    transform(data, encoding, callback) {
      buffer = Buffer.concat([buffer, data]);
      while (!ended) {
        if (remaining < 0) {
          const eol = buffer.indexOf('\r\n');
          if (eol < 0) break;
          remaining = parseInt(buffer.slice(0, eol).toString().split(';')[0], 16);
          buffer = buffer.slice(eol + 2);
          if (remaining === 0) ended = true;
        } else if (buffer.length >= remaining + 2) {
          this.push(buffer.slice(0, remaining));
          buffer = buffer.slice(remaining + 2);
          remaining = -1;
        } else break;
      }
      callback();
    },
  });
}

function decoded(stream) {
  const sha = stream.headers && stream.headers['x-amz-content-sha256'];
  return sha && sha.startsWith('STREAMING-') ? stream.pipe(decodeChunks()) : stream;
}

const putObject = FilesystemStore.prototype.putObject;
FilesystemStore.prototype.putObject = function (object) {
  const headers = object.content.headers;
  if (headers && headers['x-amz-decoded-content-length']) {
    object.metadata['content-length'] = headers['x-amz-decoded-content-length'];
    const encoding = (object.metadata['content-encoding'] || '').replace(/aws-chunked,?\s*/, '');
    if (encoding) object.metadata['content-encoding'] = encoding;
    else delete object.metadata['content-encoding'];
  }
  object.content = decoded(object.content);
  return putObject.call(this, object);
};

const putPart = FilesystemStore.prototype.putPart;
FilesystemStore.prototype.putPart = function (bucket, uploadId, partNumber, content) {
  return putPart.call(this, bucket, uploadId, partNumber, decoded(content));
};
