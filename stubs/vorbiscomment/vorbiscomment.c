/*
 * Stand-in for the vorbiscomment library ("vorbiscomment.dll", the vcedit calls) that
 * MetaData's OggFileInfo uses to read and rewrite the comments of an Ogg Vorbis file. Only the
 * five calls OggFileInfo makes are here; the Ogg and Vorbis work is Debian's libogg and
 * libvorbis. Built as libvorbiscomment.so, which MetaData.dll.config maps the name to.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ogg/ogg.h>
#include <vorbis/codec.h>

/* The stream's audio settings, laid out as OggFileInfo.vorbis_info reads them. */
#pragma pack(push, 4)
typedef struct {
	int version;
	int channels;
	int rate;
	int bitrate_upper;
	int bitrate_nominal;
	int bitrate_lower;
	int bitrate_window;
	void *codec_setup;
} vcedit_info;
#pragma pack(pop)

/* The first four pointers are read by OggFileInfo.vorbis_state; the rest is private. */
typedef struct {
	ogg_sync_state *oy;
	ogg_stream_state *os;
	vorbis_comment *vc;
	vcedit_info *vi;
	FILE *in;
	vorbis_info info;
	ogg_packet headers[3];
	int header_count;
	int header_pages;
	int serial;
} vcedit_state;

vcedit_state *vcedit_new_state(void)
{
	vcedit_state *state = calloc(1, sizeof(vcedit_state));
	state->oy = calloc(1, sizeof(ogg_sync_state));
	state->os = calloc(1, sizeof(ogg_stream_state));
	state->vc = calloc(1, sizeof(vorbis_comment));
	state->vi = calloc(1, sizeof(vcedit_info));
	ogg_sync_init(state->oy);
	vorbis_comment_init(state->vc);
	vorbis_info_init(&state->info);
	return state;
}

/* The next page of the open file; 0 at its end. */
static int read_page(vcedit_state *state, ogg_page *page)
{
	while (ogg_sync_pageout(state->oy, page) != 1) {
		char *buffer = ogg_sync_buffer(state->oy, 4096);
		size_t read = fread(buffer, 1, 4096, state->in);
		if (read == 0)
			return 0;
		ogg_sync_wrote(state->oy, (long)read);
	}
	return 1;
}

/* Reads the three Vorbis header packets; a negative result for a file that is not Ogg Vorbis. */
int vcedit_open(vcedit_state *state, const char *path)
{
	ogg_page page;
	ogg_packet packet;

	state->in = fopen(path, "rb");
	if (state->in == NULL)
		return -1;
	while (state->header_count < 3) {
		if (!read_page(state, &page))
			return -2;
		if (state->header_pages++ == 0) {
			state->serial = ogg_page_serialno(&page);
			ogg_stream_init(state->os, state->serial);
		}
		if (ogg_stream_pagein(state->os, &page) < 0)
			return -3;
		while (state->header_count < 3 && ogg_stream_packetout(state->os, &packet) == 1) {
			ogg_packet *copy;
			if (vorbis_synthesis_headerin(&state->info, state->vc, &packet) < 0)
				return -4;
			copy = &state->headers[state->header_count++];
			*copy = packet;
			copy->packet = malloc(packet.bytes);
			memcpy(copy->packet, packet.packet, packet.bytes);
		}
	}
	state->vi->version = state->info.version;
	state->vi->channels = state->info.channels;
	state->vi->rate = (int)state->info.rate;
	state->vi->bitrate_upper = (int)state->info.bitrate_upper;
	state->vi->bitrate_nominal = (int)state->info.bitrate_nominal;
	state->vi->bitrate_lower = (int)state->info.bitrate_lower;
	state->vi->bitrate_window = (int)state->info.bitrate_window;
	state->vi->codec_setup = state->info.codec_setup;
	return 0;
}

vorbis_comment *vcedit_comments(vcedit_state *state)
{
	return state->vc;
}

static int write_page(FILE *out, ogg_page *page)
{
	return fwrite(page->header, 1, page->header_len, out) == (size_t)page->header_len &&
		fwrite(page->body, 1, page->body_len, out) == (size_t)page->body_len;
}

/*
 * Writes the stream to path: the identification header, a comment header built from the
 * state's comments, the setup header, then the file's remaining pages as they are, but for the
 * page numbers of this stream, which follow the new header pages, and their checksums.
 */
int vcedit_write(vcedit_state *state, const char *path)
{
	ogg_stream_state out;
	ogg_packet comment;
	ogg_page page;
	FILE *file;
	int ok = 1, pages = 0, i;
	long number;

	if (state->header_count < 3 || (file = fopen(path, "wb")) == NULL)
		return -1;
	ogg_stream_init(&out, state->serial);
	vorbis_commentheader_out(state->vc, &comment);
	ogg_stream_packetin(&out, &state->headers[0]);
	while (ok && ogg_stream_flush(&out, &page)) {
		ok = write_page(file, &page);
		pages++;
	}
	ogg_stream_packetin(&out, &comment);
	ogg_stream_packetin(&out, &state->headers[2]);
	while (ok && ogg_stream_flush(&out, &page)) {
		ok = write_page(file, &page);
		pages++;
	}
	ogg_packet_clear(&comment);
	ogg_stream_clear(&out);

	while (ok && read_page(state, &page)) {
		if (ogg_page_serialno(&page) == state->serial) {
			number = ogg_page_pageno(&page) - state->header_pages + pages;
			for (i = 0; i < 4; i++)
				page.header[18 + i] = (unsigned char)(number >> (8 * i));
			ogg_page_checksum_set(&page);
		}
		ok = write_page(file, &page);
	}
	if (fclose(file) != 0)
		ok = 0;
	return ok ? 0 : -1;
}

void vcedit_clear(vcedit_state *state)
{
	int i;

	for (i = 0; i < state->header_count; i++)
		free(state->headers[i].packet);
	if (state->in != NULL)
		fclose(state->in);
	vorbis_comment_clear(state->vc);
	vorbis_info_clear(&state->info);
	ogg_stream_clear(state->os);
	ogg_sync_clear(state->oy);
	free(state->oy);
	free(state->os);
	free(state->vc);
	free(state->vi);
	free(state);
}
